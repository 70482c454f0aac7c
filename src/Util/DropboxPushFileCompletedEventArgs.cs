using System.ComponentModel;

namespace Galvira.Util {
  /// <summary>
  /// Provides data for the event that is raised when the correpsonding asynchronous
  /// push-file operation has completed, has been canceled, or has raised an exception.
  /// </summary>
  public class DropboxPushFileCompletedEventArgs : AsyncCompletedEventArgs {

    #region Private Fields

    private DropboxFile m_aDropboxFile;

    #endregion

    #region Constructors

    internal DropboxPushFileCompletedEventArgs(DropboxFile aDropboxFile, AsyncCompletedEventArgs aArgs)
      : base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
    {
      m_aDropboxFile = aDropboxFile;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// If the push-file operation completed successfully, returns the info result object.
    /// </summary>
    public DropboxFile File {
      get {
        return m_aDropboxFile;
      }
    }

    #endregion

  }

}
