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
        private StreamWriter sr;
        private readonly object srLock = new object();

        public TxtLoggerClass()
        {
            sr = null;
        }

        /// <summary>
        /// Any earlier file is flushed and closed first, so only one log is open at a time.
        /// </summary>
        public void Open(string in_exe_path)
        {
            // close stream //
            sr?.Flush();
            sr?.Close();
            // new stream //
            string exe_path = in_exe_path;
            // Ten-thousandths of a second keep the file names apart when Open is called
            // repeatedly.
            string log_file_name = "log_" + DateTime.Now.ToString("yyyy_MM_dd_HH-mm-ss-ffff") + ".txt";
            exe_path = Path.Combine(exe_path, log_file_name);
            if (File.Exists(exe_path)) { File.Delete(exe_path); }
            sr = new StreamWriter(exe_path);
        }

        public void AddLog(string str)
        {
            try
            {
                // Output and error lines arrive on different threads, so writes are serialized
                // here.
                lock (srLock)
                {
                    sr?.WriteLine(str);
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
                sr?.Flush();
                sr?.Close();
                sr = null;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }
}
