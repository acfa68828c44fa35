/*
 * Base for messages the communication loop sends over a ProtocolStream.
 */
namespace RemoteViewer.Protocol {
  public abstract class Request {
    public Request()
    {
    }

    public abstract void Execute(ProtocolStream stream);
  }
}
