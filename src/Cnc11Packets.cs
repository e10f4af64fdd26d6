/*
 * Connects to a motion controller over Ethernet by capturing the UDP packets it sends and turning
 * them into static state: inputs, outputs, memory bits, word tables and axis positions.
 * Initialize, or getInterface followed by openDevice, finds the capture device whose description
 * contains nicAddress and starts capturing with device_PcapOnPacketArrival as the handler. That
 * handler runs on SharpPcap's capture thread and passes matching packets to processPacket, which
 * picks a parser from two type bytes. The parsers fill the shared static arrays, and the 1-based
 * getters read them. The Set and Rst methods send requests through SkinningApi and then poll those
 * arrays until a later status packet confirms the change.
 */
using System;
using System.Collections;
using System.Threading;
using SharpPcap;
using PacketDotNet;
using System.Windows.Forms;
using Skinning;

namespace Cnc11
{
    public class Cnc11Packets
    {
        /// <summary>
        /// Set only by getInterface. Initialize keeps its own local flag and never changes this
        /// one.
        /// </summary>
        public static bool mpu11NicFound = false;
        // The computer's card and the Mpu11 addresses; a caller may point them at another network.
        public static string nicAddress = "10.168.41.1";
        public static string mpu11Address = "10.168.41.2";
        /// <summary>
        /// mpu11DeviceNumber, currentDeviceInfo and device are written only by getInterface.
        /// openDevice uses device, so getInterface must find a match before openDevice is called.
        /// </summary>
        private static int mpu11DeviceNumber;
        private static string currentDeviceInfo;
        private static ICaptureDevice device;

        /// <summary>
        /// The raw 164-byte block from the last input packet. 164 bytes × 8 bits = 1312 flags,
        /// which matches the lengths of inputs and previousinputs.
        /// </summary>
        public static byte[] inputs_as_bytes = new byte[164];
        public static bool[] inputs = new bool[1312];
        public static bool[] previousinputs = new bool[1312];
        /// <summary>
        /// Latches to true when any bit differs from the previous packet. This class only ever sets
        /// it to true, so it records any change since it was last cleared.
        /// </summary>
        public static bool inputchanged = false;

        public static byte[] outputs_as_bytes = new byte[164];
        public static bool[] outputs = new bool[1312];
        public static bool[] previousoutputs = new bool[1312];
        public static bool outputchanged = false;

        /// <summary>
        /// 128 bytes × 8 = 1024 memory bits.
        /// </summary>
        public static byte[] mems_as_bytes = new byte[128];
        public static bool[] mems = new bool[1024];
        public static bool[] previousmems = new bool[1024];
        public static bool memchanged = false;

        /// <summary>
        /// Each packet carries 44 four-byte words, 22 eight-byte dwords or 44 four-byte floats.
        /// Each of these tables is filled from the same payload offset by its own subtype.
        /// </summary>
        public static int[] wordValues = new int[44];
        public static bool wordchanged = false;

        public static long[] dwordValues = new long[22];
        public static bool dwordchanged = false;

        public static float[] fwordValues = new float[44];
        public static bool fwordchanged = false;

        /// <summary>
        /// Raw 64-bit positions for eight axes. droPosition holds the same numbers converted to
        /// float with no scaling.
        /// </summary>
        public static long[] absPosition = new long[8];
        public static float[] droPosition = new float[8];

        public static bool Initialize()
        {
            try
            {

                // Retrieve the device list.
                CaptureDeviceList devices = CaptureDeviceList.Instance;

                int devNum = 0;
                bool mpu11found = false;
                ICaptureDevice selectedDevice = null;

                if (devices.Count > 0)
                {
                    // Look for the network device connected to the Mpu11
                    for (int i = 0; i < devices.Count; i++)
                    {
                        // The loop does not break, so if several descriptions contain the address,
                        // the last match wins.
                        if (devices[i].ToString().Contains(nicAddress))
                        {
                            devNum = i;
                            mpu11found = true;
                        }
                    }
                }

                if (mpu11found)
                {
                    selectedDevice = devices[devNum];
                    // The handler is attached before Open and StartCapture, so no packet arrives
                    // without a handler.
                    selectedDevice.OnPacketArrival += new PacketArrivalEventHandler(device_PcapOnPacketArrival);
                }
                else
                {
                    if (devices.Count > 0)
                    {
                        MessageBox.Show("Mpu11 Network interface card was not found!", "Important Message");
                    }

                    if (devices.Count == 0)
                    {
                        MessageBox.Show("No Network interface cards were found!", "Important Message");
                    }
                    return false;
                }

                int readTimeoutMilliseconds = 1000;
                // The read timeout is in milliseconds. The filter set below limits capture to UDP
                // traffic from the controller's address. MaxResponsiveness hands each packet on as it
                // arrives, not after the timeout, so a status packet confirms a set request in time.
                selectedDevice.Open(DeviceModes.Promiscuous | DeviceModes.MaxResponsiveness, readTimeoutMilliseconds);

                // Only UDP packets from the controller's address reach the handler. Any further
                // checks happen in device_PcapOnPacketArrival.
                string filter = "udp and src net " + mpu11Address;
                selectedDevice.Filter = filter;
                selectedDevice.StartCapture();

                return true;
            }
            catch (Exception e)
            {
                // Any failure in finding, opening or filtering the device ends up here, and the
                // method returns false.
                MessageBox.Show("A handled exception just occurred in InitializeApi(): " + e.Message, "Exception Sample");
            }

            return false;
        }

        /// <summary>
        /// Scans the list the caller supplies and stores the matching device and its index in the
        /// static fields. As in Initialize, the last match wins. This method neither opens nor
        /// captures.
        /// </summary>
        public static void getInterface(CaptureDeviceList devices)
        {
            if (devices.Count < 1)
            {
                Console.WriteLine("No devices were found on this machine");
            }

            if (devices.Count > 0)
            {
                for (int i = 0; i < devices.Count; i++)
                {
                    currentDeviceInfo = devices[i].ToString();

                    if (currentDeviceInfo.Contains(nicAddress))
                    {
                        mpu11DeviceNumber = i;
                        mpu11NicFound = true;

                        device = devices[mpu11DeviceNumber];            
                    }
                }
            }
        }

        public static void openDevice()
        {
            int readTimeoutMilliseconds = 1000;
            device.OnPacketArrival += new PacketArrivalEventHandler(device_PcapOnPacketArrival);
            // This path opens the device without Promiscuous mode, unlike Initialize, and uses an
            // equivalent host-based filter.
            device.Open(DeviceModes.MaxResponsiveness, readTimeoutMilliseconds);

            string filter = "src host " + mpu11Address + " and udp";
            device.Filter = filter;
            device.StartCapture();
        }

        /// <summary>
        /// UdpPacket.Bytes includes the 8-byte UDP header, so index 11 is payload byte 3 (the
        /// packet type) and index 12 is payload byte 4 (the monitor subtype). The 13-byte check
        /// guarantees that both can be read. This method does not check the 0xA5 marker itself.
        /// </summary>
        public static void processPacket(UdpPacket newPacket)
        {
            if (newPacket == null || newPacket.Bytes == null || newPacket.Bytes.Length < 13)
            {
                return;
            }

            //Check for drochange
            if (newPacket.Bytes[11] == 0x02)
            {

                // Type 0x02 carries axis positions. Type 0x04 carries monitor data, and byte 12
                // selects which table it fills. Subtype 0x03 and unknown values are ignored.
                getDroUpdate(newPacket);
            }


            //Check for cncmonitor packet
            if (newPacket.Bytes[11] == 0x04)
            {
                //Get input status bits
                if (newPacket.Bytes[12] == 0x00)
                {
                    getInputStates(newPacket);
                }

                //Get output status bits
                if (newPacket.Bytes[12] == 0x01)
                {
                    getOutputStates(newPacket);
                }

                //Get mem bits status
                if (newPacket.Bytes[12] == 0x02)
                {
                    getMemBitStates(newPacket);
                }


                //Get word values
                if (newPacket.Bytes[12] == 0x04)
                {
                    getWordValues(newPacket);
                }

                //Get dword values
                if (newPacket.Bytes[12] == 0x05)
                {
                    getDWordValues(newPacket);
                }

                //Get fword values
                if (newPacket.Bytes[12] == 0x06)
                {
                    getFWordValues(newPacket);
                }
            }
        }


        private static void device_PcapOnPacketArrival(object sender, PacketCapture e)
        {
            var rawPacket = e.GetPacket();
            var packet = Packet.ParsePacket(rawPacket.LinkLayerType, rawPacket.Data);
            var udppacket = packet.Extract<UdpPacket>();

            if (udppacket == null || udppacket.Bytes == null || udppacket.Bytes.Length < 13)
            {
                return;
            }

            // Index 8 is the first payload byte. Only packets that begin with 0xA5 are treated as
            // controller data.
            if (udppacket.Bytes[8] == 0xA5)
            {
 
                processPacket(udppacket);
 
            } 
        }

        /// <summary>
        /// Asks the controller to set memory bit memBit by writing memBit + 4096 to skinning data
        /// word 12. For example, bit 5 is sent as 4101. The request is repeated every 100 ms, up to
        /// ten times, until a mem status packet handled on the capture thread reports the bit as
        /// set. That blocks the caller for up to about a second.
        /// </summary>
        public static void SetMemBit(int memBit)
        {
            if( ( memBit > 0 ) && ( memBit <= 1024 ) )
            {
                if( getMemStatus ( memBit ) == false )
                {
                    int failCount = 0;

                    while( (getMemStatus ( memBit ) == false) && (failCount < 10) )
                    {
                        SkinningApi.SetSkinningDataWord(12, ( memBit + 4096 ), true);
                        Thread.Sleep(100);
                        failCount++;
                    }

                    // The loop ends either because the bit was confirmed set or because failCount
                    // reached 10. If the bit becomes set on the tenth try, the timeout message is
                    // still shown.
                    if( failCount >= 10 )
                    {
                        MessageBox.Show("Timeout waiting for Membit to set");
                    }
                }

                // Clears the data word afterwards. For an in-range bit this write happens even
                // when the bit was already set and no request was sent.
                SkinningApi.SetSkinningDataWord(12, 0, false);
            }
        }




        /// <summary>
        /// Works like SetMemBit but uses the 8192 offset. getMemStatus returns true only for bits
        /// 1–1024, so bits outside that range do nothing, and the 1312 bound never matters.
        /// </summary>
        public static void RstMemBit( int memBit)
        {
            if (getMemStatus(memBit) == true)
            {
                if ((memBit > 0) && (memBit < 1312))
                {
                    int failCount = 0;

                    while ((getMemStatus(memBit) == true) && (failCount < 10))
                    {
                        SkinningApi.SetSkinningDataWord(12, (memBit + 8192), true);
                        Thread.Sleep(100);
                        failCount++;
                    }

                    if (failCount >= 10)
                    {
                        MessageBox.Show("Timeout waiting for Membit to rst");
                    }
                }

                SkinningApi.SetSkinningDataWord(12, 0, false);
            }
        }


        /// <summary>
        /// Uses the 16384 offset. There is no range check. An output outside 1–1312 always reads
        /// false, so all ten requests are sent and the timeout message appears.
        /// </summary>
        public static void SetOutput(int output)
        {
            if (getOutputStatus(output) == false)
            {
                int failCount = 0;

                while ((getOutputStatus(output) == false) && (failCount < 10))
                {
                    SkinningApi.SetSkinningDataWord(12, (output + 16384), true);
                    Thread.Sleep(100);
                    failCount++;
                }

                if (failCount >= 10)
                {
                    MessageBox.Show("Timeout waiting for output to set");
                }

                SkinningApi.SetSkinningDataWord(12, 0, false);
            }
        }


        /// <summary>
        /// Uses the 32768 offset. An output outside 1–1312 reads false, so nothing is sent.
        /// </summary>
        public static void RstOutput(int output)
        {
            if (getOutputStatus(output) == true)
            {
                int failCount = 0;

                while ((getOutputStatus(output) == true) && (failCount < 10))
                {
                    SkinningApi.SetSkinningDataWord(12, (output + 32768), true);
                    Thread.Sleep(100);
                    failCount++;
                }

                if (failCount >= 10)
                {
                    MessageBox.Show("Timeout waiting for output to rst");
                }

                SkinningApi.SetSkinningDataWord(12, 0, false);
            }
        }


        public static void getInputStates(UdpPacket newPacket )
        {
            // Data starts at index 14 (the 8-byte header plus 6 payload bytes), so a packet needs
            // at least 178 bytes. Shorter packets leave all state unchanged.
            if (newPacket.Bytes.Length < 8 + 6 + inputs_as_bytes.Length)
            {
                return;
            }

            for (int i = 0; i <= 163; i++)
            {
                inputs_as_bytes[i] = newPacket.Bytes[8 + i + 6];
            }

            // BitArray numbers bits starting with the least significant bit of byte 0. For
            // example, input 10 is index 9, which is byte 1, bit 1 (mask 0x02).
            BitArray bitInputs = new BitArray(inputs_as_bytes);

            for (int i = 0; i < 1312; i++)
            {
                if (bitInputs[i] == true)
                {
                    inputs[i] = true;
                }

                if (bitInputs[i] == false)
                {
                    inputs[i] = false;
                }

                if ((inputchanged == false) && (previousinputs[i] != inputs[i]))
                {
                    inputchanged = true;
                }

                // previousinputs is compared before it is updated, so inputchanged reflects
                // differences from the last accepted packet.
                previousinputs[i] = inputs[i];
            }
        }

        /// <summary>
        /// Inputs are numbered from 1, so input n reads inputs[n - 1]. A number outside 1–1312
        /// returns false rather than throwing.
        /// </summary>
        public static bool getInputStatus(int input)
        {
            if ((input > 0) && (input <= 1312))
            {
                return inputs[input - 1];
            }

            return false;
        }

        /// <summary>
        /// Uses the same layout and change latching as getInputStates, with outputchanged as the
        /// flag.
        /// </summary>
        public static void getOutputStates(UdpPacket newPacket)
        {
            if (newPacket.Bytes.Length < 8 + 6 + outputs_as_bytes.Length)
            {
                return;
            }

            for (int i = 0; i <= 163; i++)
            {
                outputs_as_bytes[i] = newPacket.Bytes[8 + i + 6];
            }

            BitArray bitOutputs = new BitArray(outputs_as_bytes);

            for (int i = 0; i < 1312; i++)
            {
                if (bitOutputs[i] == true)
                {
                    outputs[i] = true;
                }

                if (bitOutputs[i] == false)
                {
                    outputs[i] = false;
                }

                if ((outputchanged == false) && (previousoutputs[i] != outputs[i]))
                {
                    outputchanged = true;
                }

                previousoutputs[i] = outputs[i];
            }
        }

        public static bool getOutputStatus(int output)
        {
            if ((output > 0) && (output <= 1312))
            {
                return outputs[output - 1];
            }

            return false;
        }

        public static void getMemBitStates(UdpPacket newPacket)
        {
            // 128 data bytes starting at index 14, so a packet needs at least 142 bytes.
            if (newPacket.Bytes.Length < 8 + 6 + mems_as_bytes.Length)
            {
                return;
            }

            for (int i = 0; i < 128; i++)
            {
                mems_as_bytes[i] = newPacket.Bytes[8 + i + 6];
            }

            BitArray bitMemBits = new BitArray(mems_as_bytes);

            for (int i = 0; i < 1024; i++)
            {
                if (bitMemBits[i] == true)
                {
                    mems[i] = true;
                }

                if (bitMemBits[i] == false)
                {
                    mems[i] = false;
                }

                if ((memchanged == false) && (previousmems[i] != mems[i]))
                {
                    memchanged = true;
                }

                previousmems[i] = mems[i];
            }
        }

        public static bool getMemStatus(int mem)
        {
            if ((mem > 0) && (mem <= 1024))
            {
                return mems[mem - 1];
            }

            return false;
        }

        public static void getDroUpdate(UdpPacket newPacket)
        {
            // Eight 64-bit positions begin at payload offset 10, spaced 17 bytes apart. The last
            // one starts at 8 + 10 + 119 = 137 and ends at 145, which is the required length.
            if (newPacket.Bytes.Length < 8 + 10 + 17 * 7 + 8)
            {
                return;
            }

            int j = 10;
            for (int i = 0; i <= 7; i++)
            {
                // For example, axis 3 (i = 2) is read at 8 + 10 + 34 = 52. BitConverter reads in
                // host byte order.
                absPosition[i] = BitConverter.ToInt64(newPacket.Bytes, 8 + j);
                droPosition[i] = absPosition[i];
                j = j + 17;
            }
        }

        /// <summary>
        /// Axis numbers run from 1 to 8. Any other value returns 0, which looks the same as a real
        /// zero position.
        /// </summary>
        public static long getAbsPos(int axisNumber)
        {
            if ((axisNumber > 0) && (axisNumber <= 8))
            {
                return absPosition[axisNumber - 1];
            }

            return 0;
        }

        public static void getWordValues(UdpPacket newPacket)
        {
            // 44 four-byte words starting at index 14 need at least 190 bytes. Word i is read at
            // 14 + 4i, so word 44 (i = 43) starts at 186.
            if (newPacket.Bytes.Length < 14 + wordValues.Length * 4)
            {
                return;
            }

            int j = 0;

            for (int i = 0; i <= 43; i++)
            {
                int wordValue = BitConverter.ToInt32(newPacket.Bytes, 14 + j);

                // The value is compared before the table is overwritten, so wordchanged catches
                // any word that differs from the last packet.
                if ((wordchanged == false) && (wordValues[i] != wordValue))
                {
                    wordchanged = true;
                }

                wordValues[i] = wordValue;
                j = j + 4;
            }
        }

        public static int getWordValue(int word)
        {
            if ((word > 0) && (word <= 44))
            {
                return wordValues[word - 1];
            }

            return 0;
        }

        public static void getDWordValues(UdpPacket newPacket)
        {
            // 22 eight-byte values also need 190 bytes. Dword i is read at 14 + 8i.
            if (newPacket.Bytes.Length < 14 + dwordValues.Length * 8)
            {
                return;
            }

            int j = 0;

            for (int i = 0; i <= 21; i++)
            {
                long dwordValue = BitConverter.ToInt64(newPacket.Bytes, 14 + j);

                if ((dwordchanged == false) && (dwordValues[i] != dwordValue))
                {
                    dwordchanged = true;
                }

                dwordValues[i] = dwordValue;
                j = j + 8;
            }
        }

        public static long getDWordValue(int dword)
        {
            if ((dword > 0) && (dword <= 22))
            {
                return dwordValues[dword - 1];
            }

            return 0;
        }


        public static void getFWordValues(UdpPacket newPacket)
        {
            // Same layout as getWordValues, but the four-byte values are read as floats. Because
            // the comparison uses !=, a NaN value counts as changed on every packet.
            if (newPacket.Bytes.Length < 14 + fwordValues.Length * 4)
            {
                return;
            }

            int j = 0;

            for (int i = 0; i <= 43; i++)
            {
                float fwordValue = BitConverter.ToSingle(newPacket.Bytes, 14 + j);

                if ((fwordchanged == false) && (fwordValues[i] != fwordValue))
                {
                    fwordchanged = true;
                }

                fwordValues[i] = fwordValue;
                j = j + 4;
            }
        }

        public static float getFWordValue(int fword)
        {
            // As with the other getters, an index outside the 1-based range returns 0.
            if ((fword > 0) && (fword <= 44))
            {
                return fwordValues[fword - 1];
            }

            return 0;
        }
    }
}
