/*
 * Lists cloud service states; Null, being zero, is the default value.
 */
namespace Galvira.Util {
  public enum TelekomCloudState {
    Null,
    Discovering,
    Authorized,
    Authorizing,
    FindingAllFiles,
    PushingFile,
    PullingFile,
    DeletingFile,
  }
}
