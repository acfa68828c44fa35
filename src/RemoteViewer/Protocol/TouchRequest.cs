/*
 * Encodes one touch press or release as five little-endian ushorts and sends it without waiting
 * for a reply.
 */
using ZALVEBEX.DataHandling;
using ZALVEBEX.Utils;

namespace RemoteViewer.Protocol {
  public class TouchRequest : Request {
    protected static ushort TOUCH_REQUEST_ID = 6;
    protected static int TOUCH_REQUEST_LENGTH = 10;

    public int X;
    public int Y;
    public bool IsPressed;

    public TouchRequest(int x, int y, bool isPressed)
    {
      X = x;
      Y = y;
      IsPressed = isPressed;
    }

    public override void Execute(ProtocolStream stream)
    {
      ByteOrder byteOrder = ByteOrder.LittleEndian;
      DataBuffer buffer = new DataBuffer(TOUCH_REQUEST_LENGTH);

      buffer.EncodeUshort(TOUCH_REQUEST_ID, byteOrder);
      // After the ID come a zero, action 1 for press or 2 for release, then X and Y, each cast to
      // ushort, so negative or oversized coordinates wrap.
      buffer.EncodeUshort(0, byteOrder);
      if (IsPressed)
      {
        buffer.EncodeUshort(1, byteOrder);
      }
      else
      {
        buffer.EncodeUshort(2, byteOrder);
      }
      buffer.EncodeUshort((ushort)X, byteOrder);
      buffer.EncodeUshort((ushort)Y, byteOrder);
      stream.WriteBytes(buffer);
    }
  }
}
