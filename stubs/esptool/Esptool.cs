// Stand-in for esptool and for the ESP32 module behind the serial port. It is not esptool: it
// takes esptool's arguments as the program passes them (-p PORT, -b BAUD, then read_mac,
// erase_flash, write_flash OFFSET FILE or read_flash OFFSET SIZE FILE) and plays the module, a
// 4 MiB flash and a MAC kept in files beside this program, one pair per port name. On Windows the
// operator's real esptool.exe goes in its place.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace EsptoolStandIn
{
    static class Program
    {
        const int FlashSize = 0x400000;
        const int SectorSize = 0x1000;

        static int Main(string[] args)
        {
            try
            {
                Run(args);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("A fatal error occurred: " + e.Message);
                return 2;
            }
        }

        static void Run(string[] args)
        {
            string port = null;
            int baud = 115200;
            int i = 0;
            // Only -p and -b are read, and each must have a value after it; esptool accepts more
            // options, such as --chip or --before, which this stub rejects as unknown.
            for (; i + 1 < args.Length && args[i].StartsWith("-"); i += 2)
            {
                if (args[i] == "-p") port = args[i + 1];
                else if (args[i] == "-b") baud = Number(args[i + 1]);
                else throw new ArgumentException("unknown option " + args[i]);
            }
            // Without -p this stub stops, while esptool searches the serial ports for a chip on
            // its own.
            if (port == null) throw new ArgumentException("no serial port given (-p PORT)");
            string command = i < args.Length ? args[i] : "";
            string[] values = args.Skip(i + 1).ToArray();

            int needed = command == "read_mac" || command == "erase_flash" ? 0 : command == "write_flash" ? 2 : command == "read_flash" ? 3 : -1;
            if (needed < 0) throw new ArgumentException("unknown command '" + command + "'");
            if (values.Length < needed) throw new ArgumentException(command + " needs " + needed + " arguments");

            // The module: its MAC is made once, its flash starts erased.
            string module = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "module_" + Regex.Replace(port, "[^A-Za-z0-9]", "_"));
            if (!File.Exists(module + ".mac"))
            {
                byte[] tail = new byte[3];
                new Random().NextBytes(tail);
                File.WriteAllText(module + ".mac", string.Format("24:0a:c4:{0:x2}:{1:x2}:{2:x2}", tail[0], tail[1], tail[2]));
            }
            string mac = File.ReadAllText(module + ".mac").Trim();
            byte[] flash = File.Exists(module + ".flash") ? File.ReadAllBytes(module + ".flash") : Erased(FlashSize);

            Console.WriteLine("Serial port " + port);
            Console.WriteLine("Connecting....");
            Console.WriteLine("Chip is ESP32-D0WD (revision 1)");
            Console.WriteLine("MAC: " + mac);

            if (command == "read_mac")
            {
                Console.WriteLine("MAC: " + mac);
            }
            else if (command == "erase_flash")
            {
                Erased(FlashSize).CopyTo(flash, 0);
                File.WriteAllBytes(module + ".flash", flash);
                Console.WriteLine("Chip erase completed successfully");
            }
            else if (command == "write_flash")
            {
                int offset = Number(values[0]);
                byte[] image = File.ReadAllBytes(values[1]);
                CheckRange(offset, image.Length);
                Transfer(image.Length, baud);
                int start = offset / SectorSize * SectorSize;
                int end = (offset + image.Length + SectorSize - 1) / SectorSize * SectorSize;
                Erased(end - start).CopyTo(flash, start);
                image.CopyTo(flash, offset);
                File.WriteAllBytes(module + ".flash", flash);
                Console.WriteLine(string.Format("Wrote {0} bytes at 0x{1:x8}", image.Length, offset));
            }
            else
            {
                int offset = Number(values[0]);
                int size = Number(values[1]);
                CheckRange(offset, size);
                Transfer(size, baud);
                byte[] read = new byte[size];
                Array.Copy(flash, offset, read, 0, size);
                File.WriteAllBytes(values[2], read);
                Console.WriteLine(string.Format("Read {0} bytes at 0x{1:x8}", size, offset));
            }
            Console.WriteLine("Hard resetting via RTS pin...");
        }

        static int Number(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(text, 16) : Convert.ToInt32(text, 10);
        }

        static byte[] Erased(int length)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++) bytes[i] = 0xFF;
            return bytes;
        }

        static void CheckRange(int offset, int size)
        {
            if (offset < 0 || size < 0 || (long)offset + size > FlashSize)
                throw new ArgumentException(string.Format("0x{0:x} bytes at 0x{1:x} reach past the 4MB flash", size, offset));
        }

        // The link carries 10 bits a byte at the baud rate.
        static void Transfer(int bytes, int baud)
        {
            Console.WriteLine(string.Format("Moving {0} bytes at {1} baud...", bytes, baud));
            // The wait here grows with the raw byte count; esptool compresses write_flash data by
            // default, so its real transfer time depends on the compressed size.
            Thread.Sleep((int)(bytes * 10000L / baud));
        }
    }
}
