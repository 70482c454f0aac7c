/*
 * Names how a local wallet relates to its remote copy (local only, in sync, outdated on either
 * side, or remote only) and which sync service is used, if any.
 */
using System.Windows.Forms;

using Newtonsoft.Json;

namespace Galvira
{
    //
    //=============================================================================
    //  local enums
    //=============================================================================
    //

    enum WalletSyncState
    {
        Null,
        LocalOnly,
        InSync,
        RemoteOutdated,
        LocalOutdated,
        RemoteOnly,
    }

    internal enum WalletSyncType
    {
        None,
        Dropbox,
    };
}
