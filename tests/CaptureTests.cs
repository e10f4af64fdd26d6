using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using SharpPcap;
using Xunit;

namespace Cnc11.Tests
{
    // Capture on lo: the library is pointed at 127.0.0.1 (card) and 127.0.0.2 (Mpu11).
    public class CaptureTests
    {
        /// <summary>
        /// started is set only after Initialize succeeds, so a failed assert lets the next test try
        /// again.
        /// </summary>
        private static bool started = false;

        private static void start()
        {
            if (!started)
            {
                Cnc11Packets.nicAddress = "127.0.0.1";
                Cnc11Packets.mpu11Address = "127.0.0.2";
                Assert.True(Cnc11Packets.Initialize());
                started = true;
            }
        }

        private static void send(byte[] payload)
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                client.Send(payload, payload.Length, new IPEndPoint(IPAddress.Parse("127.0.0.1"), 5000));
            }
        }

        private static bool waitFor(Func<bool> condition)
        {
            // Polls up to 30 times, 100 ms apart (about three seconds), and stops as soon as the
            // condition holds; the final check gives the result either way.
            for (int i = 0; i < 30 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        // Runs the call while a background thread closes the message box it shows; returns its caption.
        private static string closingBox(Action call)
        {
            // caption stays null if no form ever opens, which tells a call that shows no box apart
            // from one whose box has an empty caption.
            string caption = null;
            bool done = false;
            Thread closer = new Thread(() =>
            {
                while (!done)
                {
                    // The forms are copied to an array because closing them changes OpenForms.
                    // Close is posted with BeginInvoke so it runs on the thread that owns the
                    // form.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        caption = f.Text;
                        f.BeginInvoke((Action)(() => f.Close()));
                    }
                    Thread.Sleep(50);
                }
            });
            closer.Start();
            try
            {
                call();
            }
            finally
            {
                // Join comes before caption is read, so the closer has stopped and its last write
                // is seen.
                done = true;
                closer.Join();
            }
            return caption;
        }

        [Fact]
        public void InitializeDecodesOnlyA5PacketsAndReportsAMissingCard()
        {
            start();
            send(PacketTests.monitor(0, 164, 3, 7).PayloadData);
            Assert.True(waitFor(() => Cnc11Packets.getInputStatus(3) && Cnc11Packets.getInputStatus(7)));

            // The same empty packet with its first byte changed. Had it been decoded, it would
            // clear input 3, so input 3 still on shows it was ignored; a fixed wait is used
            // because there is no change to poll for.
            byte[] other = PacketTests.monitor(0, 164).PayloadData;
            other[0] = 0x5A;
            send(other);
            Thread.Sleep(300);
            Assert.True(Cnc11Packets.getInputStatus(3));

            // An address with no matching interface makes Initialize show a box captioned
            // "Important Message" and return false. The address is restored afterwards for later
            // tests.
            Cnc11Packets.nicAddress = "127.9.9.9";
            bool result = true;
            Assert.Equal("Important Message", closingBox(() => result = Cnc11Packets.Initialize()));
            Assert.False(result);
            Cnc11Packets.nicAddress = "127.0.0.1";
        }

        [Fact]
        public void GetInterfaceAndOpenDeviceDecodePackets()
        {
            Cnc11Packets.nicAddress = "127.0.0.1";
            Cnc11Packets.mpu11Address = "127.0.0.2";
            Cnc11Packets.getInterface(CaptureDeviceList.New());
            Assert.True(Cnc11Packets.mpu11NicFound);
            Cnc11Packets.openDevice();
            send(PacketTests.monitor(0, 164, 5).PayloadData);
            Assert.True(waitFor(() => Cnc11Packets.getInputStatus(5)));
        }

        [Fact]
        public void MemBitsAndOutputsAreSetAndResetThroughTheControl()
        {
            start();
            // Each status is read right after its call with no wait, so these checks pass only if
            // the call leaves the new status in place when it returns.
            Cnc11Packets.SetMemBit(5);
            Assert.True(Cnc11Packets.getMemStatus(5));
            Cnc11Packets.RstMemBit(5);
            Assert.False(Cnc11Packets.getMemStatus(5));
            Cnc11Packets.SetOutput(3);
            Assert.True(Cnc11Packets.getOutputStatus(3));
            Cnc11Packets.RstOutput(3);
            Assert.False(Cnc11Packets.getOutputStatus(3));

            // A mem number past the 1024 mems sends nothing and shows no box.
            Assert.Null(closingBox(() => Cnc11Packets.SetMemBit(1100)));

            // An output the status never shows times out.
            Assert.Equal("", closingBox(() => Cnc11Packets.SetOutput(2000)));
        }
    }
}
