using System;
using System.ComponentModel;

namespace Galvira.Util {
  public enum CloudState {
  
    // This state can be expected before initialization.
    Null,

    // This state indicates that the instance is disposed and cannot be used.
    Disposed,

    // This state indicates that the service is authorized and ready to go.
    Authorized,

    // Service flow control
    Authorizing,
    FindingAllFiles,
    PushingFile,
    PullingFile,
    DeletingFile,
  }

  public interface ICloudService : IDisposable {

    event EventHandler StateChanged;
    event EventHandler<CloudFindAllFilesAsyncCompletedEventArgs> FindAllFilesCompleted;
    event AsyncCompletedEventHandler PullFileCompleted;
    event EventHandler<CloudPushFileAsyncCompletedEventArgs> PushFileCompleted;
    event AsyncCompletedEventHandler DeleteFileCompleted;

    string Name { get; }
    string DisplayName { get; }

    void DeleteCredentials();

    CloudState State { get; }
    bool SupportsDeleteFile { get; }

    void FindAllFiles();
    void PushFile(string sLocalFilePath);
    void PullFile(string sLocalFilePath);
    void DeleteFile(string sLocalFilePath);
    void Cancel();
  }
}
