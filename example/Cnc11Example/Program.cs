/*
 * Reads standard input one line at a time until it ends, and prints one answer for each line. Each
 * answer is the result of a call on the static Cnc11Packets. Exactly two arguments set the card
 * and Mpu11 addresses before any command runs; any other count leaves them as they are. A line
 * that fails to match a command form gets the command list back.
 */
using System;
using Cnc11;
using SharpPcap;

namespace Cnc11Example
{
    /// <summary>
    /// Example: points the library at the card and Mpu11 addresses given, then answers one command a line.
    /// </summary>
    public class Program
    {
        private const string commands = "commands: init, open, in N, out N, mem N, pos N, word N, dword N, fword N, "
            + "setmem N, rstmem N, setout N, rstout N, changed";

        public static void Main(string[] args)
        {
            if (args.Length == 2)
            {
                Cnc11Packets.nicAddress = args[0];
                Cnc11Packets.mpu11Address = args[1];
            }

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Empty entries are dropped, so "  in   3 " gives ["in", "3"]; a blank line gives
                // no words, which matches no case and prints the help.
                Console.WriteLine(answer(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
            }
        }

        private static string answer(string[] words)
        {
            int n = 0;
            // Three or more words, or a second word that is not an integer (such as "in x"), get
            // the help. n stays 0 for one-word commands.
            if ((words.Length > 2) || ((words.Length == 2) && (int.TryParse(words[1], out n) == false)))
            {
                return commands;
            }

            // A two-word line becomes its first word plus " N", so "in 3" selects "in N" with n =
            // 3. "in" alone falls through to the help, and matching is case-sensitive.
            switch (words.Length == 2 ? words[0] + " N" : string.Join("", words))
            {
                case "init":
                    return Cnc11Packets.Initialize().ToString();
                case "open":
                    // The device is opened only when the search found the Mpu11 interface, and the
                    // printed value says whether it did.
                    Cnc11Packets.getInterface(CaptureDeviceList.Instance);
                    if (Cnc11Packets.mpu11NicFound)
                    {
                        Cnc11Packets.openDevice();
                    }
                    return Cnc11Packets.mpu11NicFound.ToString();
                case "in N":
                    return Cnc11Packets.getInputStatus(n).ToString();
                case "out N":
                    return Cnc11Packets.getOutputStatus(n).ToString();
                case "mem N":
                    return Cnc11Packets.getMemStatus(n).ToString();
                case "pos N":
                    return Cnc11Packets.getAbsPos(n).ToString();
                case "word N":
                    return Cnc11Packets.getWordValue(n).ToString();
                case "dword N":
                    return Cnc11Packets.getDWordValue(n).ToString();
                case "fword N":
                    return Cnc11Packets.getFWordValue(n).ToString();
                case "setmem N":
                    // Each set or reset reads the status back afterwards, so the printed value is
                    // the state after the call, not an echo of the request.
                    Cnc11Packets.SetMemBit(n);
                    return Cnc11Packets.getMemStatus(n).ToString();
                case "rstmem N":
                    Cnc11Packets.RstMemBit(n);
                    return Cnc11Packets.getMemStatus(n).ToString();
                case "setout N":
                    Cnc11Packets.SetOutput(n);
                    return Cnc11Packets.getOutputStatus(n).ToString();
                case "rstout N":
                    Cnc11Packets.RstOutput(n);
                    return Cnc11Packets.getOutputStatus(n).ToString();
                case "changed":
                    string flags = string.Format("inputs {0}, outputs {1}, mems {2}, words {3}, dwords {4}, fwords {5}",
                        Cnc11Packets.inputchanged, Cnc11Packets.outputchanged, Cnc11Packets.memchanged,
                        Cnc11Packets.wordchanged, Cnc11Packets.dwordchanged, Cnc11Packets.fwordchanged);
                    // The flags are cleared after they are formatted, so each "changed" report
                    // covers only what happened since the previous one.
                    Cnc11Packets.inputchanged = Cnc11Packets.outputchanged = Cnc11Packets.memchanged = false;
                    Cnc11Packets.wordchanged = Cnc11Packets.dwordchanged = Cnc11Packets.fwordchanged = false;
                    return flags;
            }

            return commands;
        }
    }
}
