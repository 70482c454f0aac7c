namespace Galvira.Util {
  public enum OAuthState {
  
    // This state can be expected before initialization.
    Null,

    // Process states
    RequestingTemporaryCredentials,
    TemporaryCredentials,
    RequestingToken,

    // This is the only interesting ready state.
    // In this state the service is fully ready to go.
    Authorized,

    // This state indicates that the instance is disposed and cannot be used.
    Disposed

  }
}
