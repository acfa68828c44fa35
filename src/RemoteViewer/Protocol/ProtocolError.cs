/*
 * Errors handed to a listener's OnError; ColorModeFromInt throws ProtocolError for an unknown
 * colour mode number.
 */
namespace RemoteViewer.Protocol {
  public enum ProtocolError {
    ProtocolError,
    StreamReadTimeOut,
    ConnectionError,
    InternalError,
    Timeout,
    IncorrectCredentials,
    InsufficientRights,
    DisabledByUser,
    MaximumConnectionsExceeded,
    AirPlusConnected,
    RemoteError,
    InvalidProtocolVersionNumber,
    NewVersionAvailable
  }
}
