using System;
using Cnc11;
using PacketDotNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cnc11.Tests
{
    public class PacketTests
    {
        // A monitor packet for a table, with the given 1-based bits on, least significant bit first.
        internal static UdpPacket monitor(byte table, int length, params int[] bits)
        {
            byte[] payload = new byte[6 + length];
            payload[0] = 0xA5;
            payload[3] = 0x04;
            payload[4] = table;
            foreach (int bit in bits)
            {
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
            var changed = typeof(Cnc11Packets).GetField(flag);

            Cnc11Packets.processPacket(monitor(table, count / 8));
            changed.SetValue(null, false);
            Cnc11Packets.processPacket(monitor(table, count / 8, 1, 10, count));
            Assert.True((bool)changed.GetValue(null));
            for (int i = 0; i <= count + 1; i++)
            {
                Assert.Equal(i == 1 || i == 10 || i == count, status(i));
            }

            // The same bits again are no change; a short packet changes nothing.
            changed.SetValue(null, false);
            Cnc11Packets.processPacket(monitor(table, count / 8, 1, 10, count));
            Cnc11Packets.processPacket(monitor(table, count / 8 - 1, 2));
            Cnc11Packets.processPacket(new UdpPacket(1, 2) { PayloadData = new byte[] { 0xA5, 0, 0, 4 } });
            Assert.False((bool)changed.GetValue(null));
            Assert.True(status(1) && !status(2));
        }
    }
}
