/*
 * Unit tests that hand built UdpPackets straight to processPacket, with no capture, then check the
 * getters and the public changed flags through reflection. Payloads carry 0xA5 in byte 0, the type
 * in byte 3, the table in byte 4 and data from byte 6. Each test first processes an all-zero
 * packet of full size, so stale state from earlier tests cannot affect the result. It then clears
 * the flag, so the flag reflects the next packet alone.
 */
using System;
using Cnc11;
using PacketDotNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cnc11.Tests
{
    public class PacketTests
    {
        // A payload of the given type and table with length bytes after its 6-byte head.
        private static byte[] payload(byte type, byte table, int length)
        {
            byte[] payload = new byte[6 + length];
            payload[0] = 0xA5;
            payload[3] = type;
            payload[4] = table;
            return payload;
        }

        // A monitor packet for a table, with the given 1-based bits on, least significant bit first.
        internal static UdpPacket monitor(byte table, int length, params int[] bits)
        {
            byte[] payload = PacketTests.payload(0x04, table, length);
            foreach (int bit in bits)
            {
                // Bit b goes to data byte (b-1)/8 at position (b-1)%8. For example, bit 10 sets
                // 0x02 in byte 7, and bit 1312 sets 0x80 in byte 169, the last byte of a 164-byte
                // table.
                payload[6 + (bit - 1) / 8] |= (byte)(1 << ((bit - 1) % 8));
            }
            return new UdpPacket(1, 2) { PayloadData = payload };
        }

        [Theory]
        [InlineData(0, 1312, "inputchanged")]
        [InlineData(1, 1312, "outputchanged")]
        [InlineData(2, 1024, "memchanged")]
        public void MonitorPacketSetsExactlyItsBitsAndTheChangedFlag(byte table, int count, string flag)
        {
            Func<int, bool> status = table == 0 ? Cnc11Packets.getInputStatus
                : table == 1 ? (Func<int, bool>)Cnc11Packets.getOutputStatus : Cnc11Packets.getMemStatus;
            // GetField with no binding flags finds only public fields, and null is passed as the
            // instance because the flags are static.
            var changed = typeof(Cnc11Packets).GetField(flag);

            Cnc11Packets.processPacket(monitor(table, count / 8));
            changed.SetValue(null, false);
            // Bits 1, 10 and count are the first bit, one in the second byte and the last bit.
            // count/8 is 164 bytes for 1312 inputs or outputs, and 128 for 1024 mems.
            Cnc11Packets.processPacket(monitor(table, count / 8, 1, 10, count));
            Assert.True((bool)changed.GetValue(null));
            // Numbers 0 and count+1 lie outside the table and must read false.
            for (int i = 0; i <= count + 1; i++)
            {
                Assert.Equal(i == 1 || i == 10 || i == count, status(i));
            }

            // The same bits again are no change; a short packet changes nothing.
            changed.SetValue(null, false);
            Cnc11Packets.processPacket(monitor(table, count / 8, 1, 10, count));
            // This packet is one byte short and has bit 2 on. Bit 2 staying off shows a short
            // packet is dropped whole, not partly applied.
            Cnc11Packets.processPacket(monitor(table, count / 8 - 1, 2));
            Cnc11Packets.processPacket(new UdpPacket(1, 2) { PayloadData = new byte[] { 0xA5, 0, 0, 4 } });
            Assert.False((bool)changed.GetValue(null));
            Assert.True(status(1) && !status(2));
        }

        [Fact]
        public void DroPacketReadsEightAxesAndAShortOneChangesNothing()
        {
            byte[] dro = payload(0x02, 0, 131);
            for (int i = 0; i < 8; i++)
            {
                // Axis i+1 holds a 64-bit value at byte 10 + 17i. Axis 8 ends at byte 136, the
                // last of 6 + 131 bytes, so 131 data bytes is just enough and 130 is one short.
                // Values such as -3e11 need all 64 bits.
                BitConverter.GetBytes((i - 3) * 100000000000L).CopyTo(dro, 10 + 17 * i);
            }
            Cnc11Packets.processPacket(new UdpPacket(1, 2) { PayloadData = dro });
            Cnc11Packets.processPacket(new UdpPacket(1, 2) { PayloadData = payload(0x02, 0, 130) });

            for (int axis = 1; axis <= 8; axis++)
            {
                Assert.Equal((axis - 4) * 100000000000L, Cnc11Packets.getAbsPos(axis));
                Assert.Equal((axis - 4) * 100000000000f, Cnc11Packets.droPosition[axis - 1]);
            }
            // Axes 0 and 9 are out of range and read 0.
            Assert.Equal(0, Cnc11Packets.getAbsPos(0));
            Assert.Equal(0, Cnc11Packets.getAbsPos(9));
        }

        [Theory]
        [InlineData(4, 4, 44, "wordchanged")]
        [InlineData(5, 8, 22, "dwordchanged")]
        [InlineData(6, 4, 44, "fwordchanged")]
        public void WordPacketReadsItsValuesAndSetsTheChangedFlag(byte table, int size, int count, string flag)
        {
            Func<int, double> value = table == 4 ? n => Cnc11Packets.getWordValue(n)
                : table == 5 ? (Func<int, double>)(n => Cnc11Packets.getDWordValue(n)) : n => Cnc11Packets.getFWordValue(n);
            // Odd n is positive and even n negative. For example, table 4 gives -2000 for n = 2,
            // and table 5 gives 3e10 for n = 3, which is too large for 32 bits.
            Func<int, double> expected = n => (n % 2 == 0 ? -n : n) * (table == 5 ? 1e10 : 1000);
            var changed = typeof(Cnc11Packets).GetField(flag);
            byte[] words = payload(0x04, table, size * count);
            for (int n = 1; n <= count; n++)
            {
                double v = expected(n);
                (table == 4 ? BitConverter.GetBytes((int)v) : table == 5 ? BitConverter.GetBytes((long)v)
                    : BitConverter.GetBytes((float)v)).CopyTo(words, 6 + size * (n - 1));
            }

            Cnc11Packets.processPacket(new UdpPacket(1, 2) { PayloadData = payload(0x04, table, size * count) });
            changed.SetValue(null, false);
            Cnc11Packets.processPacket(new UdpPacket(1, 2) { PayloadData = words });
            Assert.True((bool)changed.GetValue(null));
            for (int n = 0; n <= count + 1; n++)
            {
                Assert.Equal(n < 1 || n > count ? 0 : expected(n), value(n));
            }

            // The same values again are no change; a short packet changes nothing.
            changed.SetValue(null, false);
            Cnc11Packets.processPacket(new UdpPacket(1, 2) { PayloadData = words });
            // One byte short: value 1 still reading expected(1) shows the packet was ignored
            // rather than partly decoded.
            Cnc11Packets.processPacket(new UdpPacket(1, 2) { PayloadData = payload(0x04, table, size * count - 1) });
            Assert.False((bool)changed.GetValue(null));
            Assert.Equal(expected(1), value(1));
        }
    }
}
