/*
 * Wraps a NetworkStream so that each read and write is bounded by TimeoutMS and each failure is
 * raised as a ProtocolException for the Run loop to handle.
 */
using System.Net.Sockets;
using ZALVEBEX.DataHandling;
using ZALVEBEX.Utils;
using System;

namespace RemoteViewer.Protocol {
  public class ProtocolStream {
    public NetworkStream Stream;
    public int TimeoutMS;

    public ProtocolStream(NetworkStream stream, int timeoutMS)
    {
      Stream = stream;
      TimeoutMS = timeoutMS;
    }

    public void ReadBytes(DataBuffer dataBuffer, int numBytesToRead, int offset = 0)
    {
      ReadBytes(dataBuffer.Buffer, numBytesToRead, offset);
    }

    /// <summary>
    /// Loops until exactly numBytesToRead bytes have landed at offset, because one read may return
    /// fewer. Each chunk waits up to TimeoutMS, so a frame arriving in four chunks may take up to
    /// four timeouts.
    /// </summary>
    public void ReadBytes(byte[] dataBuffer, int numBytesToRead, int offset = 0)
    {
      int bytesRead = 0;

      while (bytesRead < numBytesToRead)
      {
        IAsyncResult result = Stream.BeginRead(dataBuffer, bytesRead + offset, numBytesToRead - bytesRead, null, null);
        if (result.AsyncWaitHandle.WaitOne(TimeoutMS))
        {
          try {
            int num = Stream.EndRead(result);
            // A zero-byte read means the peer closed the connection; it is reported as a read
            // timeout.
            if (num == 0) {
              throw new ProtocolException(ProtocolError.StreamReadTimeOut);
            }
            bytesRead += num;
          }
          catch (Exception e) when (!(e is ProtocolException)) {
            throw new ProtocolException(ProtocolError.ProtocolError);
          }
        }
        else
        {
          throw new ProtocolException(ProtocolError.StreamReadTimeOut);
        }
      }
    }

    /// <summary>
    /// Sends from index 0 up to EndPosition, so only the encoded bytes go out, not the whole
    /// allocated array.
    /// </summary>
    public void WriteBytes(DataBuffer dataBuffer)
    {
      IAsyncResult result = Stream.BeginWrite(dataBuffer.Buffer, 0, dataBuffer.EndPosition, null, null);
      if (result.AsyncWaitHandle.WaitOne(TimeoutMS))
      {
        Stream.EndWrite(result);
      }
      else
      {
        Trace.Debug("Write error - data may not have been sent");
        throw new ProtocolException(ProtocolError.ConnectionError);
      }
    }
  }
}
