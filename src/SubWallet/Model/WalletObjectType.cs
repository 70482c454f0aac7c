/*
 * Names the kinds of wallet object, each pinned to an explicit integer value.
 */
namespace Galvira.SubWallet.Model {
  public enum WalletObjectType {
    Unknown = 0,
    /// <summary>
    /// No member takes the value 1.
    /// </summary>
    Folder = 2,
    Table = 3,
    Record = 4,
    TanLists = 5,
    TanList = 6,
    Pictures = 7,
    Picture = 8,
    Files = 9,
    File = 10,
    TextNotes = 11,
    TextNote = 12,
    Links = 13,
    Link = 14
  }
}
