/*
 * Converts integers and floating-point values between the host's native byte layout and a chosen
 * ByteOrder, including word-swapped orders for 4- and 8-byte values. Encoders take the bytes from
 * BitConverter and pass them through ReorderBytes, returning null when the order is refused.
 * Decoders first copy four bytes out of the caller's array, so that array is never rearranged,
 * then run the same permutation before BitConverter reads the bytes.
 */
using System;
using System.Text;

namespace ZALVEBEX.DataHandling
{
	public static class ByteOrderConverter
	{
		/// <summary>
		/// Rearranges b in place and reports whether its width and order were handled. Each
		/// permutation is its own inverse, so encoding and decoding share it. On a little-endian
		/// host, 0x11223344 has native bytes 44 33 22 11. BigEndian turns them into 11 22 33 44,
		/// LittleEndianHighWordFirst into 22 11 44 33, and BigEndianLowWordFirst into 33 44 11 22.
		/// </summary>
		private static bool ReorderBytes(byte[] b, ByteOrder byteOrder)
		{
			// When the requested order matches the host, true is returned before the length is
			// checked, so any array passes unchanged, even one that is not 2, 4 or 8 bytes long.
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

				// The word-swapped orders are refused for two-byte values.
				return false;
			}
			else if (b.Length == 4)
			{
				// Ints and floats
				byte byte0, byte1, byte2, byte3;

				// Read as wire bytes, the switch lines them up most significant first in byte0 to
				// byte3, and the write-back below lays them out in host order.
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

				// On a little-endian host, LittleEndianHighWordFirst reverses the four 16-bit
				// words (source bytes 6 7 4 5 2 3 0 1). BigEndianLowWordFirst swaps the bytes
				// inside each word (source bytes 1 0 3 2 5 4 7 6).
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

		/// <summary>
		/// Exchanges each adjacent pair in place, so AB CD becomes BA DC. The step of two and the
		/// read of data[i + 1] expect an even length.
		/// </summary>
		public static void SwapBytes(byte[] data)
		{
			for (int i = 0; i < data.Length; i += 2)
			{
				byte byte0 = data[i];
				data[i] = data[i + 1];
				data[i + 1] = byte0;
			}
		}

		public static uint DecodeUint(byte[] data, ByteOrder byteOrder, int index = 0)
		{
			if (data == null)
				throw new Exception("Cannot DecodeUInt: end of buffer reached");

			byte[] b = new byte[4];
			// Array.Copy throws if fewer than four bytes follow index.
			Array.Copy(data, index, b, 0, 4);

			if (!ReorderBytes(b, byteOrder))
				throw new Exception("Cannot DecodeUInt: Invalid ByteOrder specified");

			return BitConverter.ToUInt32(b, 0);
		}

		/// <summary>
		/// A refused order yields null rather than an exception, as in every Encode method here, so
		/// callers must check the result.
		/// </summary>
		public static byte[] EncodeUint(uint value, ByteOrder byteOrder)
		{
			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return null;
			}

			return b;
		}

		public static int DecodeInt(byte[] data, ByteOrder byteOrder, int index = 0)
		{
			if (data == null)
				throw new Exception("Cannot DecodeInt: end of buffer reached");

			byte[] b = new byte[4];
			Array.Copy(data, index, b, 0, 4);

			if (!ReorderBytes(b, byteOrder))
				throw new Exception("Cannot DecodeInt: Invalid ByteOrder specified");

			return BitConverter.ToInt32(b, 0);
		}

		public static byte[] EncodeInt(int value, ByteOrder byteOrder)
		{
			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return null;
			}

			return b;
		}
		
		public static byte[] EncodeFloat(float value, ByteOrder byteOrder)
		{
			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return null;
			}

			return b;
		}
		
		public static byte[] EncodeLong(long value, ByteOrder byteOrder)
		{
			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return null;
			}

			return b;
		}
		
		public static byte[] EncodeUlong(ulong value, ByteOrder byteOrder)
		{
			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return null;
			}

			return b;
		}
		
		public static byte[] EncodeDouble(double value, ByteOrder byteOrder)
		{
			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return null;
			}

			return b;
		}

		public static byte[] EncodeShort(short value, ByteOrder byteOrder)
		{
			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return null;
			}

			return b;
		}

		public static byte[] EncodeUshort(ushort value, ByteOrder byteOrder)
		{
			byte[] b = BitConverter.GetBytes(value);
			if (!ReorderBytes(b, byteOrder))
			{
				return null;
			}

			return b;
		}
	}
}
