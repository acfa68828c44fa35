/*
 * Wraps a byte array as a sequential cursor for reading and writing typed values in a chosen
 * ByteOrder. Every read and write moves position through Advance, which clamps it to the array
 * length and raises endPosition, the furthest point reached; Mark and Reset save and restore
 * position. Encode methods check RemainingBytes first and return false when there is no room or
 * the order is refused. Decode methods throw when too few bytes remain or the order is refused.
 * The multi-byte conversions share ReorderBytes, except the two-byte decoders, which assemble
 * their values by hand.
 */
using System;
using System.Text;

namespace ZALVEBEX.DataHandling
{
	public class DataBuffer
	{
		private byte[] buffer;
		private int	position;
		/// <summary>
		/// High-water mark: the largest position reached since the last Clear or
		/// ExternalReadComplete. Rewind and Reset do not lower it.
		/// </summary>
		private int	endPosition;
		/// <summary>
		/// Saved by Mark and restored by Reset, which then sets it back to 0, so a second Reset
		/// without a new Mark goes to the start.
		/// </summary>
		private int markPosition;

		public int Position
		{
			get { return position; }
		}

		public int EndPosition
		{
			get { return endPosition; }
		}

		/// <summary>
		/// Counts from position to the end of the array, not to endPosition; for example, length 16
		/// at position 10 gives 6.
		/// </summary>
		public int RemainingBytes
		{
			get { return buffer.Length - position; }
		}

		public byte[] Buffer
		{
			get { return buffer; }
		}

		/// <summary>
		/// Unix epoch in UTC, the zero point for both timestamp methods.
		/// </summary>
		private DateTime UTCBaseTime = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );

		public DataBuffer(int initialSize)
		{
			position = 0;
			endPosition = 0;
			markPosition = 0;
			buffer = new byte[initialSize];
		}

		/// <summary>
		/// Keeps the given array itself, not a copy. endPosition stays 0 even if the array already
		/// holds data, so IsFull is false until the cursor has moved through it.
		/// </summary>
		public DataBuffer(byte[] initialBuffer)
		{
			position = 0;
			endPosition = 0;
			markPosition = 0;
			buffer = initialBuffer;
		}

		public void Rewind()
		{
			position = 0;
		}

		public void Mark()
		{
			markPosition = position;
		}

		public void Reset()
		{
			position = markPosition;
			markPosition = 0;
		}

		public void Clear()
		{
			position = 0;
			endPosition = 0;
			markPosition = 0;
			Array.Clear(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Returns position to the mark and forgets how far data had reached, so the next cycle
		/// starts a fresh high-water mark.
		/// </summary>
		public void ExternalReadComplete()
		{
			Reset();
			endPosition = 0;
		}

		/// <summary>
		/// Compares endPosition, so once the end has been reached, moving position back with Rewind
		/// does not make this false again.
		/// </summary>
		public bool IsFull()
		{
			return endPosition >= buffer.Length;
		}

		/// <summary>
		/// Indexes the array directly, so a write at position equal to the length throws rather
		/// than clamping as Advance would.
		/// </summary>
		public void SetByte(byte b)
		{
			buffer[position] = b;
			Advance(1);
		}

		/// <summary>
		/// ConstrainedCopy throws if b does not fit after position, and the buffer is then left
		/// unchanged. The Encode methods avoid this by checking RemainingBytes first.
		/// </summary>
		public void SetBytes(byte[] b)
		{
			Array.ConstrainedCopy(b, 0, buffer, position, b.Length);
			Advance(b.Length);
		}

		public byte GetByte()
		{
			byte b = buffer[position];
			Advance(1);
			return b;
		}

		/// <summary>
		/// Returns null without moving position when fewer than count bytes remain.
		/// </summary>
		public byte[] GetBytes(int count)
		{
			byte[] b = new byte[count];

			if ((position + count) <= buffer.Length)
			{
			    Array.ConstrainedCopy(buffer, position, b, 0, count);
			    Advance(count);
				return b;
			}
			return null;
		}

		/// <summary>
		/// On a short buffer nothing is copied, position stays put, and the caller gets no signal.
		/// </summary>
		public void CopyBytes(int count, byte[] b, int offset)
		{
			if ((position + count) <= buffer.Length)
			{
				Array.ConstrainedCopy(buffer, position, b, offset, count);
				Advance(count);
			}
		}

		/// <summary>
		/// Clamps at the array end; for example, length 8, position 6 and Advance(5) leave position
		/// at 8. endPosition is lifted if the new position passes it.
		/// </summary>
		public void Advance(int numBytes)
		{
			if ((position + numBytes) <= buffer.Length)
			{
				position += numBytes;
			}
			else
			{
				position = buffer.Length;
			}

			if (endPosition < position)
				endPosition = position;
		}

		/// <summary>
		/// Same in-place permutations as ByteOrderConverter.ReorderBytes. Each is its own inverse,
		/// which lets the Encode and Decode methods below share it.
		/// </summary>
		protected bool ReorderBytes(byte[] b, ByteOrder byteOrder)
		{
			bool localLittleEndian = BitConverter.IsLittleEndian;
			// No reordering required
			if ((byteOrder == ByteOrder.LittleEndian && localLittleEndian) || (byteOrder == ByteOrder.BigEndian && !localLittleEndian))
				return true;

			// Reorder bytes
			if (b.Length == 2)
			{
				// Shorts
				if (byteOrder == ByteOrder.BigEndian || byteOrder == ByteOrder.LittleEndian)
				{
					byte byte0 = b[0];
					b[0] = b[1];
					b[1] = byte0;
					return true;
				}
				return false;
			}
			else if (b.Length == 4)
			{
				// Ints and floats
				byte byte0, byte1, byte2, byte3;
				switch (byteOrder)
				{
					case ByteOrder.BigEndian:
				        byte0 = b[0]; byte1 = b[1]; byte2 = b[2]; byte3 = b[3];
						break;
					case ByteOrder.LittleEndian:
						byte0 = b[3]; byte1 = b[2]; byte2 = b[1]; byte3 = b[0];
						break;
					case ByteOrder.LittleEndianHighWordFirst:
						byte0 = b[1]; byte1 = b[0]; byte2 = b[3]; byte3 = b[2];
						break;
					case ByteOrder.BigEndianLowWordFirst:
						byte0 = b[2]; byte1 = b[3]; byte2 = b[0]; byte3 = b[1];
						break;
					default:
						return false;
				}
				if (localLittleEndian)
				{
					b[0] = byte3; b[1] = byte2; b[2] = byte1; b[3] = byte0;
				}
				else
				{
					b[0] = byte0; b[1] = byte1; b[2] = byte2; b[3] = byte3;
				}
				return true;
			}
			else if (b.Length == 8)
			{
				// Longs and doubles
				byte byte0, byte1, byte2, byte3, byte4, byte5, byte6, byte7;
				switch (byteOrder)
				{
					case ByteOrder.BigEndian:
				        byte0 = b[0]; byte1 = b[1]; byte2 = b[2]; byte3 = b[3];
					    byte4 = b[4]; byte5 = b[5]; byte6 = b[6]; byte7 = b[7];
						break;
					case ByteOrder.LittleEndian:
						byte0 = b[7]; byte1 = b[6]; byte2 = b[5]; byte3 = b[4];
						byte4 = b[3]; byte5 = b[2]; byte6 = b[1]; byte7 = b[0];
						break;
					case ByteOrder.LittleEndianHighWordFirst:
						byte0 = b[1]; byte1 = b[0]; byte2 = b[3]; byte3 = b[2];
						byte4 = b[5]; byte5 = b[4]; byte6 = b[7]; byte7 = b[6];
						break;
					case ByteOrder.BigEndianLowWordFirst:
						byte0 = b[6]; byte1 = b[7]; byte2 = b[4]; byte3 = b[5];
						byte4 = b[2]; byte5 = b[3]; byte6 = b[0]; byte7 = b[1];
						break;
					default:
						return false;
				}
				if (localLittleEndian)
				{
				    b[0] = byte7; b[1] = byte6; b[2] = byte5; b[3] = byte4;
				    b[4] = byte3; b[5] = byte2; b[6] = byte1; b[7] = byte0;
				}
				else
				{
				    b[0] = byte0; b[1] = byte1; b[2] = byte2; b[3] = byte3;
				    b[4] = byte4; b[5] = byte5; b[6] = byte6; b[7] = byte7;
				}
				return true;
			}
			return false;
		}

		public uint DecodeUint(ByteOrder byteOrder)
		{
			// The bytes are consumed before the order is checked, so a refused order still moves
			// position by four; the other ReorderBytes-based decoders work the same way.
			byte[] b = GetBytes(4);
			if (b == null)
				throw new Exception("Cannot DecodeUInt: end of buffer reached");

			if (!ReorderBytes(b, byteOrder))
				throw new Exception("Cannot DecodeUInt: Invalid ByteOrder specified");

			return BitConverter.ToUInt32(b, 0);
		}

		public bool EncodeUint(uint value, ByteOrder byteOrder)
		{
			// Checking room before anything else means a false result never moves position,
			// whether it comes from lack of space or from a refused order.
			if (RemainingBytes < 4)
			{
				return false;
			}

			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return false;
			}

			SetBytes(b);
			return true;
		}

		public int DecodeInt(ByteOrder byteOrder)
		{
			byte[] b = GetBytes(4);
			if (b == null)
				throw new Exception("Cannot DecodeInt: end of buffer reached");

			if (!ReorderBytes(b, byteOrder))
				throw new Exception("Cannot DecodeInt: Invalid ByteOrder specified");

			return BitConverter.ToInt32(b, 0);
		}

		public bool EncodeInt(int value, ByteOrder byteOrder)
		{
			if (RemainingBytes < 4)
			{
				return false;
			}

			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return false;
			}

			SetBytes(b);
			return true;
		}

		public float DecodeFloat(ByteOrder byteOrder)
		{
			byte[] b = GetBytes(4);
			if (b == null)
				throw new Exception("Cannot DecodeFloat: end of buffer reached");

			if (!ReorderBytes(b, byteOrder))
				throw new Exception("Cannot DecodeFloat: Invalid ByteOrder specified");

			return BitConverter.ToSingle(b, 0);
		}
		
		public bool EncodeFloat(float value, ByteOrder byteOrder)
		{
			if (RemainingBytes < 4)
			{
				return false;
			}

			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return false;
			}

			SetBytes(b);
			return true;
		}
		
		public long DecodeLong(ByteOrder byteOrder)
		{
			byte[] b = GetBytes(8);
			if (b == null)
				throw new Exception("Cannot DecodeLong: end of buffer reached");

			if (!ReorderBytes(b, byteOrder))
				throw new Exception("Cannot DecodeLong: Invalid ByteOrder specified");

			return BitConverter.ToInt64(b, 0);
		}

		public bool EncodeLong(long value, ByteOrder byteOrder)
		{
			if (RemainingBytes < 8)
			{
				return false;
			}

			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return false;
			}

			SetBytes(b);
			return true;
		}

		public ulong DecodeUlong(ByteOrder byteOrder)
		{
			byte[] b = GetBytes(8);
			if (b == null)
				throw new Exception("Cannot DecodeUlong: end of buffer reached");

			if (!ReorderBytes(b, byteOrder))
				throw new Exception("Cannot DecodeUlong: Invalid ByteOrder specified");

			return BitConverter.ToUInt64(b, 0);
		}

		public bool EncodeUlong(ulong value, ByteOrder byteOrder)
		{
			if (RemainingBytes < 8)
			{
				return false;
			}

			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return false;
			}

			SetBytes(b);
			return true;
		}

		public double DecodeDouble(ByteOrder byteOrder)
		{
			byte[] b = GetBytes(8);
			if (b == null)
				throw new Exception("Cannot DecodeDouble: end of buffer reached");

			if (!ReorderBytes(b, byteOrder))
				throw new Exception("Cannot DecodeUlong: Invalid ByteOrder specified");
			
			return BitConverter.ToDouble(b, 0);
		}

		public bool EncodeDouble(double value, ByteOrder byteOrder)
		{
			if (RemainingBytes < 8)
			{
				return false;
			}

			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return false;
			}

			SetBytes(b);
			return true;
		}

		/// <summary>
		/// Assembles the value by hand instead of using ReorderBytes, so only BigEndian and
		/// LittleEndian are accepted; the two bytes are consumed even when the order is rejected.
		/// </summary>
		public short DecodeShort(ByteOrder byteOrder)
		{
			byte[] b = GetBytes(2);
			if (b == null)
				throw new Exception("Cannot DecodeShort: end of buffer reached");

			switch (byteOrder)
			{
				case ByteOrder.BigEndian:
					// The int result is narrowed unchecked, so bytes FF FE read BigEndian give -2.
					return (short)((b[0] << 8) | b[1]);
				case ByteOrder.LittleEndian:
					return (short)((b[1] << 8) | b[0]);
				default:
					throw new Exception("Cannot DecodeShort: Invalid ByteOrder specified");
		    }
		}

		public bool EncodeShort(short value, ByteOrder byteOrder)
		{
			if (RemainingBytes < 2)
			{
				return false;
			}

			byte[] b = BitConverter.GetBytes(value);
			// Encoding goes through ReorderBytes, which for two bytes also accepts only BigEndian
			// and LittleEndian.
			if (!ReorderBytes(b, byteOrder))
			{
				return false;
			}

			SetBytes(b);
			return true;
		}

		public ushort DecodeUshort(ByteOrder byteOrder)
		{
			byte[] b = GetBytes(2);
			if (b == null)
				throw new Exception("Cannot DecodeUshort: end of buffer reached");

			switch (byteOrder)
			{
				case ByteOrder.BigEndian:
					// Bytes 12 34 give 0x1234 read BigEndian and 0x3412 read LittleEndian.
					return (ushort)((b[0] << 8) | b[1]);
				case ByteOrder.LittleEndian:
					return (ushort)((b[1] << 8) | b[0]);
				default:
					throw new Exception("Cannot DecodeUshort: Invalid ByteOrder specified");
			}
		}

		public bool EncodeUshort(ushort value, ByteOrder byteOrder)
		{
			if (RemainingBytes < 2)
			{
				return false;
			}

			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return false;
			}

			SetBytes(b);
			return true;
		}

		public DateTime DecodeUnixTimestamp(ByteOrder byteOrder)
		{
			// Reads unsigned seconds since the epoch; zero yields new DateTime() rather than the
			// epoch itself. Other values become 100 ns ticks, so 86400 gives one day after the
			// epoch. The uint widens to long first, so multiplying by 10,000,000 cannot overflow.
			long timeStamp = DecodeUint(byteOrder);
			if (timeStamp == 0)
				return new DateTime();

			return UTCBaseTime.Add(new TimeSpan( timeStamp * 10000000 ));
		}

		public bool EncodeUnixTimestamp(DateTime value, ByteOrder byteOrder)
		{
			// DateTime subtraction compares raw ticks and ignores Kind, so value is expected in
			// UTC; the cast drops any fractional second.
			uint unixTimestamp = (uint)(value - UTCBaseTime).TotalSeconds;

			return EncodeUint(unixTimestamp, byteOrder);
		}
	}
}
