/*
 * Callbacks from the running protocol; RemoteViewActivity implements them.
 */
namespace RemoteViewer.Protocol {
  public interface IProtocolListener {
    void OnConnect();
    void OnFrame(byte[] frameData);
    void OnError(ProtocolError error, bool willThreadTerminate);
    void OnLoginRequired();
  }
}
