using System;
using System.Diagnostics;
using System.IO;

namespace Common
{
    /// <summary>
    /// The program's trace log: each line goes to trace.log in the program's folder with its time
    /// and level, and is flushed at once.
    /// </summary>
    public class TraceLogger
    {
        public static readonly TraceLogger l = new TraceLogger();

        private readonly TextWriterTraceListener listener =
            new TextWriterTraceListener(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trace.log"));

        public void TraceError(string message)
        {
            Write("Error", message);
        }

        public void TraceInfo(string message)
        {
            Write("Info", message);
        }

        private void Write(string level, string message)
        {
            listener.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + ": " + message);
            listener.Flush();
        }
    }

    public static class IOManager
    {
        /// <summary>
        /// Creates the folder and its parents when missing. Backslashes become the platform's
        /// separator first, because Directory.CreateDirectory does not map them.
        /// </summary>
        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
