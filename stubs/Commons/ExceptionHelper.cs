// Stand-in for the maker's commons library (Veldeto.Callanix.PMS.Commons.Utilities), which can't be
// had: only the call the program makes.
using System;
using System.Text;

namespace Veldeto.Callanix.PMS.Commons.Utilities
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Type, message and stack trace of the exception and of each inner exception.
        /// </summary>
        public static string ExceptionToString(Exception ex)
        {
            StringBuilder text = new StringBuilder();
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e != ex)
                    text.AppendLine("--- Inner exception ---");
                text.AppendLine(e.GetType().FullName + ": " + e.Message);
                text.AppendLine(e.StackTrace);
            }
            return text.ToString();
        }
    }
}
