/*
 * Requests a full frame. It sends a two-byte request, checks the response ID, then reads raw
 * pixels straight into FrameData; the caller must set the size, color mode and FrameData before
 * Execute.
 */
using ZALVEBEX.DataHandling;
using ZALVEBEX.Utils;

namespace RemoteViewer.Protocol {
  public class RefreshRequest : Request {
    protected static ushort REFRESH_REQUEST_ID = 4;
    protected static ushort REFRESH_RESPONSE_ID = 0x0104;
    protected static int REFRESH_REQUEST_LENGTH = 2;
    protected static int REFRESH_RESPONSE_HEADER_LENGTH = 2;

    public int ScreenWidth;
    public int ScreenHeight;
    public ColorMode ColorMode;
    public byte[] FrameData;

    protected int NumBytesPerFrame;
    protected int NumBytesPerPixel;
    protected int NumBytesPerScanline;

    protected ProtocolStream Stream;
    protected DataBuffer Buffer;

    protected ByteOrder ByteOrder;

    public RefreshRequest()
    {
      ByteOrder = ByteOrder.LittleEndian;
      ColorMode = ColorMode.GrayScale8Bit;
    }

    public override void Execute(ProtocolStream stream)
    {
      Stream = stream;

      // E.g. 640 x 480 at 1 byte per pixel gives 640-byte scanlines and 307200 bytes per frame.
      NumBytesPerPixel = ColorModeUtil.BytesPerPixel(ColorMode);
      NumBytesPerScanline = ScreenWidth * NumBytesPerPixel;
      NumBytesPerFrame = ScreenHeight * NumBytesPerScanline;

      Buffer = new DataBuffer(REFRESH_REQUEST_LENGTH);
      Buffer.EncodeUshort(REFRESH_REQUEST_ID, ByteOrder);
      Stream.WriteBytes(Buffer);
      
      Buffer.Reset();
      Stream.ReadBytes(Buffer, REFRESH_RESPONSE_HEADER_LENGTH);

      if (Buffer.DecodeUshort(ByteOrder) != REFRESH_RESPONSE_ID)
      {
        Trace.Debug("Invalid Message ID for Refresh response");
        throw new ProtocolException(ProtocolError.ProtocolError);
      }

      DecodeUncompressedImage();
    }

    /// <summary>
    /// The response has no length field; the frame size implied by the negotiated screen decides
    /// how many bytes are read.
    /// </summary>
    protected void DecodeUncompressedImage()
    {
      Stream.ReadBytes(FrameData, NumBytesPerFrame);
    }
  }
}
