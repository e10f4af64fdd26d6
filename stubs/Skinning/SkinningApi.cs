// Stand-in for the CNC control software's skinning API and the Mpu11 controller behind it, both
// missing from this machine. It keeps its own mem and output bits, takes the word-12 requests and
// answers each with the Mpu11's monitor packet for that table, sent on loopback from 127.0.0.2 to
// 127.0.0.1.
using System.Collections;
using System.Net;
using System.Net.Sockets;

namespace Skinning
{
    public class SkinningApi
    {
        private static bool[] mems = new bool[1024];
        private static bool[] outputs = new bool[1312];

        public static void SetSkinningDataWord(int word, int value, bool request)
        {
            if (word != 12)
            {
                return;
            }

            // Word 12 holds the bit number plus the request's code; 0 is no request.
            if (value >= 32768)
            {
                sendTable(1, outputs, value - 32768, false);
            }
            else if (value >= 16384)
            {
                sendTable(1, outputs, value - 16384, true);
            }
            else if (value >= 8192)
            {
                sendTable(2, mems, value - 8192, false);
            }
            else if (value >= 4096)
            {
                sendTable(2, mems, value - 4096, true);
            }
        }

        private static void sendTable(byte table, bool[] bits, int number, bool state)
        {
            if ((number > 0) && (number <= bits.Length))
            {
                bits[number - 1] = state;
            }

            // Monitor packet: 0xA5, type 0x04 at byte 3, the table at byte 4, the bits from byte 6.
            byte[] payload = new byte[6 + bits.Length / 8];
            payload[0] = 0xA5;
            payload[3] = 0x04;
            payload[4] = table;
            new BitArray(bits).CopyTo(payload, 6);

            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                client.Send(payload, payload.Length, new IPEndPoint(IPAddress.Parse("127.0.0.1"), 5000));
            }
        }
    }
}
