/*
 * Checks the data helpers on their own: DataBuffer writes and reads typed values at a moving
 * position in a chosen byte order, and ByteOrderConverter does the same on plain arrays at a given
 * offset. The same cases cover the two plain orders, which take every width, and the two
 * word-swapped orders, which the tests expect for 32- and 64-bit values only. Further tests pin
 * the name parsers' fallbacks, the order in which PriorityQueue serves keys, and how LruCache
 * evicts and disposes its values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZALVEBEX.DataHandling;
using ZALVEBEX.Utils;

namespace Tests
{
    public class LibraryTests
    {
        // 0x01020304 and 0x0102030405060708 as they go on the wire in each order.
        [Theory]
        [InlineData (ByteOrder.BigEndian, "01020304", "0102030405060708")]
        [InlineData (ByteOrder.LittleEndian, "04030201", "0807060504030201")]
        [InlineData (ByteOrder.BigEndianLowWordFirst, "03040102", "0708050603040102")]
        [InlineData (ByteOrder.LittleEndianHighWordFirst, "02010403", "0201040306050807")]
        public void ValuesRoundTripInEachByteOrder (ByteOrder order, string wire32, string wire64)
        {
            // The five values take 4 + 8 + 4 + 8 + 4 = 28 bytes, so 32 leaves room and every
            // encode is expected to return true.
            var buffer = new DataBuffer (32);
            Assert.True (buffer.EncodeUint (0x01020304, order));
            Assert.True (buffer.EncodeUlong (0x0102030405060708, order));
            Assert.True (buffer.EncodeFloat (-1.5f, order));
            Assert.True (buffer.EncodeDouble (Math.PI, order));
            Assert.True (buffer.EncodeInt (-7, order));
            // Only the first 12 bytes, the uint then the ulong, are compared with the wire
            // strings; in BigEndianLowWordFirst, for example, the words 0x0102 and 0x0304 each
            // stay big-endian but the low word 0304 goes first.
            Assert.Equal (wire32 + wire64, Hex (buffer.Buffer.Take (12)));

            // Rewind moves the position back to 0, so the decodes must run in the same order and
            // widths as the encodes.
            buffer.Rewind ();
            Assert.Equal (0x01020304u, buffer.DecodeUint (order));
            Assert.Equal (0x0102030405060708ul, buffer.DecodeUlong (order));
            Assert.Equal (-1.5f, buffer.DecodeFloat (order));
            Assert.Equal (Math.PI, buffer.DecodeDouble (order));
            Assert.Equal (-7, buffer.DecodeInt (order));

            // EncodeLong returns a fresh array, which a new DataBuffer wraps and reads from its
            // start.
            Assert.Equal (-2, new DataBuffer (ByteOrderConverter.EncodeLong (-2, order)).DecodeLong (order));
            Assert.Equal (wire32, Hex (ByteOrderConverter.EncodeUint (0x01020304, order)));
            // The static decoder takes its offset explicitly and leaves the buffer's position
            // alone; offset 0 reads the first value back as an int.
            Assert.Equal (0x01020304, ByteOrderConverter.DecodeInt (buffer.Buffer, order, 0));
        }

        [Fact]
        public void ShortValuesTakeOnlyThePlainOrders ()
        {
            // Two 2-byte values fill the 4 bytes exactly.
            var buffer = new DataBuffer (4);
            Assert.True (buffer.EncodeUshort (0xABCD, ByteOrder.BigEndian));
            Assert.True (buffer.EncodeShort (-2, ByteOrder.LittleEndian));
            // 0xABCD big-endian gives AB CD; -2 is 0xFFFE, which little-endian writes as FE FF.
            Assert.Equal ("ABCDFEFF", Hex (buffer.Buffer));
            buffer.Rewind ();
            Assert.Equal (0xABCD, buffer.DecodeUshort (ByteOrder.BigEndian));
            Assert.Equal (-2, buffer.DecodeShort (ByteOrder.LittleEndian));

            buffer.Rewind ();
            // A 16-bit value has no words to swap, so the word-swapped orders are refused with
            // false and the position stays at 0.
            Assert.False (buffer.EncodeShort (1, ByteOrder.BigEndianLowWordFirst));
            Assert.Equal (0, buffer.Position);
            Assert.Null (ByteOrderConverter.EncodeUshort (1, ByteOrder.LittleEndianHighWordFirst));
            var e = Assert.Throws<Exception> (() => buffer.DecodeUshort (ByteOrder.LittleEndianHighWordFirst));
            Assert.Contains ("Invalid ByteOrder", e.Message);
        }

        [Fact]
        public void ShortBufferIsRefusedOrThrows ()
        {
            // A 4-byte value does not fit in 3 bytes; encoding is refused and decoding throws, and
            // neither moves the position.
            var buffer = new DataBuffer (new byte[] { 1, 2, 3 });
            Assert.False (buffer.EncodeUint (1, ByteOrder.BigEndian));
            Assert.Equal (0, buffer.Position);

            var e = Assert.Throws<Exception> (() => buffer.DecodeUint (ByteOrder.BigEndian));
            Assert.Contains ("end of buffer", e.Message);
            Assert.Equal (0, buffer.Position);
            // Offset 1 of a 4-byte array would need bytes 1 to 4, one past the end.
            Assert.Throws<ArgumentException> (() => ByteOrderConverter.DecodeUint (new byte[] { 1, 2, 3, 4 }, ByteOrder.BigEndian, 1));
        }

        [Fact]
        public void EnumsParseNamesAndFallBack ()
        {
            // Exact enum names parse; the HighWordFirst and LowWordFirst spellings of the plain
            // orders map to BigEndian and LittleEndian, and an unknown name falls back to
            // LittleEndian.
            Assert.Equal (ByteOrder.BigEndianLowWordFirst, Enums.ParseByteOrder ("BigEndianLowWordFirst"));
            Assert.Equal (ByteOrder.BigEndian, Enums.ParseByteOrder ("BigEndianHighWordFirst"));
            Assert.Equal (ByteOrder.LittleEndian, Enums.ParseByteOrder ("LittleEndianLowWordFirst"));
            Assert.Equal (ByteOrder.LittleEndian, Enums.ParseByteOrder ("middle"));
            Assert.Equal (DataFormat.BCD, Enums.ParseDataFormat ("BCD"));
            Assert.Equal (DataFormat.Binary, Enums.ParseDataFormat ("Binary"));
            Assert.Equal (DataType.UDINT, Enums.ParseDataType ("UDINT"));
            // A lowercase type name is not matched and falls back to STRING, as null falls back to
            // TwosComplement and an unknown string format to ASCII.
            Assert.Equal (DataType.STRING, Enums.ParseDataType ("udint"));
            Assert.Equal (SignFormat.MSB, Enums.ParseSignFormat ("MSB"));
            Assert.Equal (SignFormat.TwosComplement, Enums.ParseSignFormat (null));
            Assert.Equal (StringFormat.Shift_JIS, Enums.ParseStringFormat ("Shift_JIS"));
            Assert.Equal (StringFormat.ASCII, Enums.ParseStringFormat ("UTF32"));
        }

        [Theory]
        [InlineData (false, new[] { 1, 2, 3, 4, 5, 6, 7 })]
        [InlineData (true, new[] { 7, 6, 5, 4, 3, 2, 1 })]
        public void PriorityQueueServesKeysInItsOrder (bool descending, int[] expected)
        {
            // descending reverses the serving order; the theory data expects ascending keys by
            // default.
            var queue = new PriorityQueue<int, string> (descending);
            foreach (int k in new[] { 4, 7, 1, 6, 3, 5 }) {
                queue.Enqueue (k, "v" + k);
            }
            // The node goes in with key 9 and is then moved to 2, which is why its value "v2"
            // passes the loop's check and why it is served between 1 and 3.
            var moved = new PriorityNode<int, string> (9, "v2");
            queue.Enqueue (moved);
            Assert.True (queue.ChangePriority (moved, 2));

            var served = new List<int> ();
            PriorityNode<int, string> node;
            // Dequeue returns null once the queue is empty, which ends the loop.
            while ((node = queue.Dequeue ()) != null) {
                Assert.Equal ("v" + node.Key, node.Value);
                served.Add (node.Key);
            }
            Assert.Equal (expected, served);
            // Once served, the node is no longer in the queue, so changing its priority fails.
            Assert.False (queue.ChangePriority (moved, 3));
        }

        [Fact]
        public void LruCacheEvictsAndDisposesTheLeastRecentlyUsed ()
        {
            // Capacity 2: a third Add must evict one entry.
            var cache = new LruCache<string, Item> (2);
            Item a = new Item (), b = new Item (), c = new Item ();
            cache.Add ("a", a);
            cache.Add ("b", b);
            // Reading "a" through the indexer makes it the most recently used, so the eviction on
            // the next Add takes "b" instead.
            Assert.Same (a, cache ["a"]);
            cache.Add ("c", c);

            // The evicted value is disposed, and Contains and Peek then find no entry.
            Assert.True (b.Disposed);
            Assert.False (cache.Contains ("b"));
            Assert.Null (cache.Peek ("b"));
            Assert.Equal (2, cache.Size ());

            // RemoveItem and Purge dispose what they remove, while values still in the cache stay
            // undisposed.
            cache.RemoveItem ("a");
            Assert.True (a.Disposed);
            Assert.False (c.Disposed);
            cache.Purge ();
            Assert.True (c.Disposed);
            Assert.Equal (0, cache.Size ());
        }

        class Item : IDisposable
        {
            /// <summary>
            /// Set by Dispose so the test can see which values the cache disposed.
            /// </summary>
            public bool Disposed;
            public void Dispose () { Disposed = true; }
        }

        static string Hex (IEnumerable<byte> bytes)
        {
            // Two uppercase hex digits per byte, matching the InlineData strings.
            return string.Concat (bytes.Select (b => b.ToString ("X2")));
        }
    }
}
