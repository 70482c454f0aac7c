using System.ComponentModel;

namespace Galvira.Util {
  /// <summary>
  /// Provides data for the event that is raised when the correpsonding asynchronous
  /// find-all-files operation has completed, has been canceled, or has raised an exception.
  /// </summary>
  public class DropboxFindAllFilesCompletedEventArgs : AsyncCompletedEventArgs {

    #region Private Fields

    private DropboxFile[] m_vDropboxFiles;

    #endregion

    #region Constructors

    internal DropboxFindAllFilesCompletedEventArgs(DropboxFile[] vDropboxFiles, AsyncCompletedEventArgs aArgs)
      : base(aArgs.Error, aArgs.Cancelled, aArgs.UserState)
    {
      m_vDropboxFiles = vDropboxFiles;
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// If the find-all-files operation completed successfully, returns the list of result objects.
    /// </summary>
    public DropboxFile[] Files {
      get {
        return m_vDropboxFiles;
      }
    }

    #endregion

  }

}
