/*
 * Console start of the chip stand-in (see ChipStandIn.cs):
 *   ChipStandIn PORT [--chip HEX] [--device HEX] [--disk HEX] [--silent 40,41]
 * --chip, --device and --disk replace the three handshake replies; --silent names command headers
 * (hex) left unanswered. It serves until it is stopped.
 */
namespace Stubs
{
    using System;
    using System.Globalization;
    using System.Threading;
    using ISPCore.Util;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || args.Length % 2 == 0)
            {
                Console.Error.WriteLine("usage: ChipStandIn PORT [--chip HEX] [--device HEX] [--disk HEX] [--silent 40,41]");
                return 2;
            }
            var chip = new ChipStandIn(args[0]);
            for (int i = 1; i < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--chip": chip.ChipReply = Hex.GetBytes(args[i + 1]); break;
                    case "--device": chip.DeviceReply = Hex.GetBytes(args[i + 1]); break;
                    case "--disk": chip.DiskReply = Hex.GetBytes(args[i + 1]); break;
                    case "--silent":
                        foreach (string header in args[i + 1].Split(','))
                        {
                            chip.Silent.Add(byte.Parse(header, NumberStyles.HexNumber));
                        }
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i]);
                        return 2;
                }
            }
            chip.Start();
            Console.WriteLine("chip: serving " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
