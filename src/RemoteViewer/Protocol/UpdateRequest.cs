/*
 * Fetches the next frame as a series of data sections and decodes them into FrameData, the buffer
 * shared with GeniusProtocol. Execute sends the update ID, then reads a header of response ID and
 * section count. Each section gives its type and size: raw and JPEG sections are copied in, and
 * compressed sections are run-length decoded by codes that advance currByteOffset through the
 * frame. Pixels a compressed section skips keep their earlier values, so FrameData must persist
 * between updates.
 */
using ZALVEBEX.DataHandling;
using ZALVEBEX.Utils;
using System;

namespace RemoteViewer.Protocol {
  public class UpdateRequest : RefreshRequest {
    protected static ushort UPDATE_REQUEST_ID = 5;
    protected static ushort UPDATE_RESPONSE_ID = 0x0105;
    protected static int UPDATE_REQUEST_LENGTH = 2;
    protected static int UPDATE_RESPONSE_HEADER_LENGTH = 4;

    /// <summary>
    /// Byte position in FrameData of the next pixel a compressed section writes; reset once per
    /// Execute, so several sections continue from each other.
    /// </summary>
    protected int currByteOffset;

    protected enum CompressionType {
      RawPixels = 0,
      RepeatLastPixel = 1,
      CopyPixelsFromPreviousLine = 2,
      CopyPixelsFromPreviousImage = 3
    };

    protected enum SectionType {
      UncompressedImage = 1,
      CompressedImage = 2,
      RawSound = 3,
      UncompressedJpeg = 4
    };

    protected DataBuffer CompressedDataBuffer;

    public UpdateRequest() 
    {
      // Reused for each small read (header, section type, sizes), so it is sized above the
      // four-byte header.
      Buffer = new DataBuffer(UPDATE_RESPONSE_HEADER_LENGTH + 10);
      CompressedDataBuffer = null;
    }

    public override void Execute(ProtocolStream stream)
    {
      Stream = stream;

      // Allocated once, on the first Execute, with one frame's size; every section size read later
      // is checked against it.
      if (CompressedDataBuffer == null) {
        NumBytesPerPixel = ColorModeUtil.BytesPerPixel(ColorMode);
        NumBytesPerScanline = ScreenWidth * NumBytesPerPixel;
        NumBytesPerFrame = ScreenHeight * NumBytesPerScanline;

        CompressedDataBuffer = new DataBuffer(NumBytesPerFrame);
      }

      Buffer.Clear();
      Buffer.EncodeUshort(UPDATE_REQUEST_ID, ByteOrder);
      Stream.WriteBytes(Buffer);

      Buffer.Reset();
      Stream.ReadBytes(Buffer, UPDATE_RESPONSE_HEADER_LENGTH);
      int msgId = Buffer.DecodeUshort(ByteOrder);
      if (msgId != UPDATE_RESPONSE_ID)
      {
        // A response ID of 0x108 maps to DisabledByUser, which Run treats as fatal; any other
        // unexpected ID is a protocol error.
        if (msgId == 0x108) {
          throw new ProtocolException(ProtocolError.DisabledByUser);
        }

        throw new ProtocolException(ProtocolError.ProtocolError);
      }

      currByteOffset = 0;
      // Decode data section
      uint numSections = Buffer.DecodeUshort(ByteOrder);
      // A section count of zero leaves FrameData unchanged, yet Run still counts the pass as a
      // frame.
      for (; numSections > 0; numSections--) {
        DecodeDataSection();
      }
    }

    protected void DecodeDataSection()
    {
      Buffer.Reset();
      Stream.ReadBytes(Buffer, 4);
      // Each section starts with a 32-bit type; unknown types abort the update with a protocol
      // error.
      SectionType sectionType = (SectionType)Buffer.DecodeUint(ByteOrder);

      switch(sectionType)
      {
        case SectionType.UncompressedImage:
            DecodeUncompressedImage();
            break;
            
        case SectionType.CompressedImage:
            DecodeCompressedImage();
            break;
        case SectionType.UncompressedJpeg:
            DecodeUncompressedJpeg();
            break;
        case SectionType.RawSound:
            break;
        default:
          throw new ProtocolException(ProtocolError.ProtocolError);
      }
    }

    /// <summary>
    /// Reads a 32-bit size and copies that many bytes to the start of FrameData; sizes above one
    /// frame are rejected before reading.
    /// </summary>
    protected void DecodeUncompressedImage()
    {
      Buffer.Reset();
      Stream.ReadBytes(Buffer, 4);
      uint dataSize = Buffer.DecodeUint(ByteOrder);
      if (dataSize > CompressedDataBuffer.Buffer.Length) {
        throw new ProtocolException(ProtocolError.ProtocolError);
      }
      CompressedDataBuffer.Clear();
      Stream.ReadBytes(CompressedDataBuffer, (int)dataSize);  

      CompressedDataBuffer.CopyBytes((int)dataSize, FrameData, 0);
    }

    /// <summary>
    /// Stores the JPEG with its 32-bit length in front, so FrameData holds the size and then the
    /// data from index 0; e.g. a 1000-byte JPEG fills bytes 0 to 1003.
    /// </summary>
    private void DecodeUncompressedJpeg() {
      Buffer.Reset();
      Stream.ReadBytes(Buffer, 4);
      uint dataSize = Buffer.DecodeUint(ByteOrder);
      // Both buffers must hold size + 4 bytes; the long arithmetic keeps a size near the uint
      // maximum from wrapping past the check.
      if ((long)dataSize + 4 > CompressedDataBuffer.Buffer.Length || (long)dataSize + 4 > FrameData.Length) {
        throw new ProtocolException(ProtocolError.ProtocolError);
      }
      CompressedDataBuffer.Clear();
      CompressedDataBuffer.EncodeUint(dataSize, ByteOrder.LittleEndian);
      Stream.ReadBytes(CompressedDataBuffer, (int)dataSize, 4);  

      CompressedDataBuffer.Reset();
      CompressedDataBuffer.CopyBytes((int)dataSize + 4, FrameData, 0);
    }

    /// <summary>
    /// Reads the whole compressed section into CompressedDataBuffer, then replays its codes against
    /// FrameData.
    /// </summary>
    protected void DecodeCompressedImage()
    {
      Buffer.Reset();
      Stream.ReadBytes(Buffer, 4);
      uint dataSize = Buffer.DecodeUint(ByteOrder);
      if (dataSize > CompressedDataBuffer.Buffer.Length) {
        throw new ProtocolException(ProtocolError.ProtocolError);
      }
      
      CompressedDataBuffer.Clear();
      Stream.ReadBytes(CompressedDataBuffer, (int)dataSize); 
      
      // decompress using RLE
      ushort lengthCode = CompressedDataBuffer.DecodeUshort(ByteOrder);
      int totalNumPixels = 0;
      // Each ushort code holds an operation in its low two bits and a pixel count above them, and
      // a zero code ends the section. E.g. 0x0029 = 41 gives 10 pixels (41 >> 2) of type 1, repeat
      // last pixel.
      while (lengthCode != 0)
      {
        int numPixels = lengthCode >> 2;
        totalNumPixels += numPixels;
        switch((CompressionType)(lengthCode & 3))
        {
          case CompressionType.RawPixels:
            DecodeRawPixels(numPixels);
            break;
          
          case CompressionType.RepeatLastPixel:
            DecodeRepeatLastPixel(numPixels);
            break;
          
          case CompressionType.CopyPixelsFromPreviousLine:
            DecodeCopyPixelsFromPreviousLine(numPixels);
            break;
          
          case CompressionType.CopyPixelsFromPreviousImage:
            DecodeCopyPixelsFromPreviousImage(numPixels);
            break;
        }
        lengthCode = CompressedDataBuffer.DecodeUshort(ByteOrder);
      }
    }

    /// <summary>
    /// The raw bytes follow their code in the compressed data; they are bounds-checked against
    /// FrameData, then copied at the current offset.
    /// </summary>
    protected void DecodeRawPixels(int numPixels) {
      int numBytes = numPixels * NumBytesPerPixel;
      if (currByteOffset < 0 || numBytes > FrameData.Length - currByteOffset) {
        throw new ProtocolException(ProtocolError.ProtocolError);
      }

      CompressedDataBuffer.CopyBytes(numBytes, FrameData, currByteOffset);
      currByteOffset += numBytes;
    }

    protected void DecodeRepeatLastPixel(int numPixels) {
      // At the frame start there is no earlier pixel, so the run is zeroed instead.
      if (currByteOffset == 0) {
        ZeroPixels(numPixels);
      }
      else {
        // Copying forward from one pixel back makes each written pixel the source of the next,
        // spreading that pixel across the run.
        int srcOffset = currByteOffset - NumBytesPerPixel;
        CopyPixels(FrameData, currByteOffset, FrameData, srcOffset, numPixels);
      }
    }

    protected void DecodeCopyPixelsFromPreviousLine(int numPixels) {
      int srcOffset;
      // Pixels on the first scanline have no line above, so those up to its end are zeroed and the
      // rest copy from one line up. E.g. 640-byte lines at 1 byte per pixel, offset 600, run of
      // 100: 40 are zeroed, and 60 are copied from offset 0.
      if (currByteOffset < NumBytesPerScanline) {
        int numPixelsInPreviousScanline = (NumBytesPerScanline - currByteOffset) / NumBytesPerPixel;
        numPixelsInPreviousScanline = Math.Min(numPixelsInPreviousScanline, numPixels);
        ZeroPixels(numPixelsInPreviousScanline);
        numPixels -= numPixelsInPreviousScanline;
        if (numPixels == 0) {
          return;
        }
      }
      srcOffset = currByteOffset - NumBytesPerScanline;
      CopyPixels(FrameData, currByteOffset, FrameData, srcOffset, numPixels);
    }

    /// <summary>
    /// Pixels from the previous image are already in FrameData, so only the offset moves.
    /// </summary>
    protected void DecodeCopyPixelsFromPreviousImage(int numPixels) {
      currByteOffset += numPixels * NumBytesPerPixel;
    }

    /// <summary>
    /// Forward byte-by-byte copy, so overlapping ranges repeat the source; the offset advances only
    /// after the whole copy completes.
    /// </summary>
    protected void CopyPixels(byte[] destData, int destOffset, byte[] srcData, int srcOffset, int numPixels) {
      try {
        for (int i = 0; i < numPixels * NumBytesPerPixel; i++) {
          destData[destOffset] = srcData[srcOffset];
          destOffset++;
          srcOffset++;
        }
        currByteOffset += numPixels * NumBytesPerPixel;
      }
      catch (IndexOutOfRangeException) {
        Trace.Debug("Array index out of range");
      }
    }

    /// <summary>
    /// Clears numPixels pixels at the current offset and moves past them.
    /// </summary>
    protected void ZeroPixels(int numPixels) {
      try {
        Array.Clear(FrameData, currByteOffset, numPixels * NumBytesPerPixel);
        currByteOffset += numPixels * NumBytesPerPixel;
      }
      catch (IndexOutOfRangeException) {
        Trace.Debug("ZeroPixels: Array index out of range");
      }
    }
  }
}
