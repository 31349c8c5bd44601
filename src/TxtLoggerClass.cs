using System;
using System.IO;

namespace IOTModuleProgrammer_dotNETFramework
{
    /// <summary>
    /// Writes log lines to a timestamped file; until Open is called, and after Close, AddLog does
    /// nothing.
    /// </summary>
    class TxtLoggerClass
    {
        private StreamWriter sw;
        private readonly object swLock = new object();

        public TxtLoggerClass()
        {
            sw = null;
        }

        /// <summary>
        /// Any earlier file is flushed and closed first, so only one log is open at a time.
        /// </summary>
        public void Open(string in_exe_path)
        {
            // close stream //
            sw?.Flush();
            sw?.Close();
            // new stream //
            // Ten-thousandths of a second keep the file names apart when Open is called
            // repeatedly.
            string log_file_name = "log_" + DateTime.Now.ToString("yyyy_MM_dd_HH-mm-ss-ffff") + ".txt";
            string log_path = Path.Combine(in_exe_path, log_file_name);
            if (File.Exists(log_path)) { File.Delete(log_path); }
            sw = new StreamWriter(log_path);
        }

        public void AddLog(string str)
        {
            try
            {
                // Output and error lines arrive on different threads, so writes are serialized
                // here.
                lock (swLock)
                {
                    sw?.WriteLine(str);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public void Close()
        {
            try
            {
                sw?.Flush();
                sw?.Close();
                sw = null;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
