// Stand-in for ESP-IDF's NVS partition generator. It is not that tool and does not write the NVS
// page format: it takes --input CSV --output BIN --size SIZE, reads the CSV that the program
// writes (a key,type,encoding,value header, a namespace row, then file rows whose value is a path
// to read and data rows whose value is the text), and writes an image of exactly SIZE bytes, 0xFF
// where nothing is written, holding each entry's namespace, key and bytes in order as
// length-prefixed records. On Windows the operator's real nvs_partition_gen.exe goes in its place.
using System;
using System.IO;
using System.Text;

namespace NvsPartitionGenStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                string output = Option(args, "--output");
                string size = Option(args, "--size");
                byte[] partition = new byte[size.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(size, 16) : Convert.ToInt32(size, 10)];
                for (int i = 0; i < partition.Length; i++) partition[i] = 0xFF;

                MemoryStream entries = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(entries);
                string space = null;
                string[] rows = File.ReadAllLines(Option(args, "--input"));
                for (int i = 1; i < rows.Length; i++)
                {
                    string[] cells = rows[i].Split(new[] { ',' }, 4);
                    if (cells.Length < 4) continue;
                    string type = cells[1];
                    if (type == "namespace")
                    {
                        space = cells[0];
                        continue;
                    }
                    if (type != "file" && type != "data") throw new FormatException("line " + (i + 1) + ": unknown type '" + type + "'");
                    if (space == null) throw new FormatException("line " + (i + 1) + ": entry '" + cells[0] + "' comes before any namespace");
                    byte[] value = type == "file" ? File.ReadAllBytes(cells[3]) : Encoding.UTF8.GetBytes(cells[3]);
                    writer.Write(space);
                    writer.Write(cells[0]);
                    writer.Write(value.Length);
                    writer.Write(value);
                }
                if (entries.Length > partition.Length) throw new InvalidDataException("the entries take " + entries.Length + " bytes, more than the partition's " + partition.Length);
                entries.ToArray().CopyTo(partition, 0);
                File.WriteAllBytes(output, partition);
                Console.WriteLine("Created NVS binary: ===> " + output);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 2;
            }
        }

        static string Option(string[] args, string name)
        {
            int i = Array.IndexOf(args, name);
            if (i < 0 || i + 1 >= args.Length) throw new ArgumentException("missing " + name);
            return args[i + 1];
        }
    }
}
