/*
 * Works out, once at construction, where the bundled tools live relative to the running
 * executable's folder. It picks the openssl folder by operating-system bitness and places esptool
 * and nvs_partition_gen under cert_material, then prints each path to the console.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace IOTModuleProgrammer_dotNETFramework
{
    class ProgramPathsClass
    {
        public string exe_path;
        public string openssl_path = "";
        public string openssl_exe_path = "";
        public string openssl_cfg_path = "";
        public string esptool_exe_path = "";
        public string nvs_gen_exe_path = "";

        public ProgramPathsClass()
        {
            // Directory of the entry assembly, so the tool paths follow the install folder rather
            // than the current working directory.
            exe_path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // Initialize - openssl.exe
            if (Environment.Is64BitOperatingSystem)
            {
                openssl_path = Path.Combine(exe_path, "openssl_64");
            }
            else
            {
                openssl_path = Path.Combine(exe_path, "openssl_32");
            }
            openssl_exe_path = Path.Combine(openssl_path, "openssl.exe");
            openssl_cfg_path = Path.Combine(openssl_path, "openssl.cfg");
            // Initialize - esptool.exe
            esptool_exe_path = Path.Combine(exe_path, "cert_material");
            // Example: exe_path C:\Tools\App gives C:\Tools\App\cert_material\esptool.exe.
            esptool_exe_path = Path.Combine(esptool_exe_path, "esptool.exe");
            // Initialize - nvs_partition_gen.exe
            nvs_gen_exe_path = Path.Combine(exe_path, "cert_material");
            nvs_gen_exe_path = Path.Combine(nvs_gen_exe_path, "nvs_partition_gen.exe");

            Console.WriteLine(exe_path);
            Console.WriteLine(openssl_exe_path);
            Console.WriteLine(openssl_cfg_path);
            Console.WriteLine(esptool_exe_path);
            Console.WriteLine(nvs_gen_exe_path);
        }
    }
}
