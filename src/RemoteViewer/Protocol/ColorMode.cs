/*
 * Maps the panel's colour mode numbers to ColorMode values and gives the bytes each mode uses for
 * one pixel.
 */
namespace RemoteViewer.Protocol {
  public enum ColorMode {
    GrayScale8Bit,
    RGB565,
    RGB888
  }

  public static class ColorModeUtil {
    public static int BytesPerPixel(ColorMode mode)
    {
      switch (mode) {
        case ColorMode.RGB565:
          return 2;
        case ColorMode.RGB888:
          return 3;
        // GrayScale8Bit, the only other mode, takes one byte.
        default:
          return 1;
      }
    }

    // The panel's colour mode numbers: 1 gray scale, 2 RGB565, 3 RGB888.
    public static ColorMode ColorModeFromInt(int value)
    {
      switch (value) {
        case 1:
          return ColorMode.GrayScale8Bit;
        case 2:
          return ColorMode.RGB565;
        case 3:
          return ColorMode.RGB888;
        // An unknown number throws rather than falling back to a default mode.
        default:
          throw new ProtocolException(ProtocolError.ProtocolError);
      }
    }
  }
}
