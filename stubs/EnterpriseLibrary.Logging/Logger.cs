// Stand-in for Enterprise Library Logging (Microsoft.Practices.EnterpriseLibrary.Logging), which no
// registry serves: only the calls the program makes. Each entry is one line with time, category and
// message, appended to trace.log in the folder of the program's executable.
using System;
using System.IO;
using System.Text;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(object message)
        {
            Write(message, "General");
        }

        public static void Write(object message, string category)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, category, message, Environment.NewLine);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trace.log"), line, new UTF8Encoding(false));
        }
    }
}
