/*
 * Holds a fixed catalogue of WebDAV service presets and looks them up by identifier. Each entry
 * carries an ID, a display name and a base URL. It also carries optional labels for the user name,
 * password and domain fields, a domain default, and flags saying whether the domain and the
 * ignore-SSL setting are fixed. The static Provider array is built once when the class is
 * initialized, and some labels are fetched through Txt.Get at that moment. Find and FindIndex
 * search the array for an exact ID match.
 */
namespace Galvira.Util
{
    /// <summary>
    /// Information about a WebDAV provider.
    /// </summary>
    public sealed class WebDAVProvider
    {
        /// <summary>
        /// This is the ID of the first table entry. That entry's URL, labels and domain default are
        /// null, and its domain and ignore-SSL settings are not fixed.
        /// </summary>
        public static string PROVIDERID_USERDEFINED = "userdefined";

        /// <summary>
        /// FindIndex returns positions in this array, so its order matters. Entries after the first
        /// pass three to five arguments and leave the rest to the constructor defaults. URLs are
        /// stored as written, including segments marked with « », and nothing in this code replaces
        /// those segments.
        /// </summary>
        public static readonly WebDAVProvider[] Provider = new WebDAVProvider[]
            {
                new WebDAVProvider(
                    PROVIDERID_USERDEFINED,
                    Txt.Get("WebDAVProvider_UserDefinedProviderName"),
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    false,
                    false
                ),
                new WebDAVProvider(
                    "box.com",
                    "Box",
                    "https://www.box.com/dav",
                    "Email/Username",
                    "Password"
                ),
                new WebDAVProvider(
                    "cloudme.com",
                    "CloudMe",
                    "https://webdav.cloudme.com/«your_user_name»/CloudDrive/Documents",
                    "Username",
                    "Password"
                ),
                new WebDAVProvider(
                    "cloudsafe.com",
                    "CloudSafe",
                    "https://«123456789».webdav.cloudsafe.com/",
                    Txt.Get("WebDAVProvider_EMailAddressLabel"),
                    null
                ),
                new WebDAVProvider(
                    "driveonweb.de",
                    "DriveOnWeb",
                    "https://storage.driveonweb.de/probdav"
                ),
                new WebDAVProvider(
                    "gmx.net",
                    "GMX MediaCenter",
                    "https://webdav.mc.gmx.net/",
                    Txt.Get("WebDAVProvider_EMailAddressLabel")
                ),
                new WebDAVProvider(
                    "mydrive.ch",
                    "MyDrive",
                    "https://webdav.mydrive.ch/"
                ),
                new WebDAVProvider(
                    "owncloud",
                    "ownCloud",
                    "https://«yourserver»/owncloud/webdav"
                ),
                new WebDAVProvider(
                    "strato.de",
                    "Strato HiDrive Media",
                    "https://webdav.hidrive.strato.com/users/«username»"
                ),
                new WebDAVProvider(
                    "t-online.de",
                    "TelekomCloud Mediencenter",
                    "https://webdav.mediencenter.t-online.de/",
                    Txt.Get("WebDAVProvider_EMailAddressLabel")
                ),
                new WebDAVProvider(
                    "safesync.com",
                    "Trend Micro SafeSync",
                    "https://dav.safesync.com/",
                    Txt.Get("WebDAVProvider_EMailAddressLabel")
                ),
                new WebDAVProvider(
                    "web.de",
                    "WEB.DE Online-Speicher",
                    "https://webdav.smartdrive.web.de/",
                    Txt.Get("WebDAVProvider_EMailAddressLabel")
                )
            };

        /// <summary>
        /// Returns null when no entry has the ID, which includes a null ID, because no entry's ID
        /// is null.
        /// </summary>
        public static WebDAVProvider Find(string sID)
        {
            int nIndex = FindIndex(sID);
            if (nIndex < 0)
                return null;
            else
                return Provider[nIndex];
        }

        public static int FindIndex(string sID)
        {
            // A linear scan using string ==, which is ordinal and case-sensitive, so an ID that
            // differs only in case does not match. The first match wins.
            for (int i = 0; i != Provider.Length; i++)
                if (Provider[i].ID == sID)
                    return i;

            return -1;
        }

        private string m_sID;
        private string m_sName;
        private string m_sURL;

        private string m_sUserNameLabel;
        private string m_sPasswordLabel;
        private string m_sDomainLabel;

        /// <summary>
        /// In the table, DomainDefault is null and IgnoreSslDefault is false for every entry. Only
        /// the first entry has IsDomainFixed and IgnoreSslFixed set to false.
        /// </summary>
        private string m_sDomainDefault;
        private bool   m_fIsDomainFixed;
        private bool   m_fIgnoreSslDefault;
        private bool   m_fIgnoreSslFixed;

        /// <summary>
        /// Optional parameters let table entries leave out trailing fields. fIsDomainFixed and
        /// fIgnoreSslFixed default to true, while fIgnoreSslDefault defaults to false.
        /// </summary>
        public WebDAVProvider(
            string sID, 
            string sName, 
            string sURL, 
            string sUserNameLabel = null,
            string sPasswordLabel = null, 
            string sDomainLabel = null, 
            string sDomainDefault = null,
            bool   fIsDomainFixed = true,
            bool   fIgnoreSslDefault = false,
            bool   fIgnoreSslFixed = true)
        {
            m_sID              = sID;
            m_sName            = sName;
            m_sURL             = sURL;
            m_sUserNameLabel   = sUserNameLabel;
            m_sPasswordLabel   = sPasswordLabel;
            m_sDomainLabel     = sDomainLabel;
            m_sDomainDefault   = sDomainDefault;
            m_fIsDomainFixed   = fIsDomainFixed;
            m_fIgnoreSslDefault = fIgnoreSslDefault;
            m_fIgnoreSslFixed   = fIgnoreSslFixed;
        }
        /// <summary>
        /// Only read accessors follow, and no member changes the fields after construction.
        /// </summary>
        public string ID             { get { return m_sID; } }
        public string Name           { get { return m_sName; } }
        public string URL            { get { return m_sURL; } }
        public string UserNameLabel  { get { return m_sUserNameLabel; } }
        public string PasswordLabel  { get { return m_sPasswordLabel; } }
        public string DomainLabel    { get { return m_sDomainLabel; } }
        public string DomainDefault  { get { return m_sDomainDefault; } }
        public bool IsDomainFixed    { get { return m_fIsDomainFixed; } }
        public bool IgnoreSslDefault { get { return m_fIgnoreSslDefault; } }
        public bool IgnoreSslFixed   { get { return m_fIgnoreSslFixed; } }

        /// <summary>
        /// Formatting an entry as text yields its display name rather than the type name.
        /// </summary>
        public override string ToString() { return m_sName; }
    }
} // Galvira.Util
