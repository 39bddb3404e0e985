/*
 * Stand-in for the maker's Iris.IfxLite library, which is not available: writes an exception and
 * each of its inner exceptions as type and message, with the stack traces when asked.
 */
using System;
using System.Text;

namespace Iris.IfxLite
{
    public static class ExceptionToDetailsHelper
    {
        public static string ExceptionToDetailsString(Exception exception, bool includeStackTrace)
        {
            StringBuilder details = new StringBuilder();
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (current != exception)
                    details.AppendLine("Inner exception:");
                details.AppendFormat("{0}: {1}", current.GetType().FullName, current.Message).AppendLine();
                if (includeStackTrace && current.StackTrace != null)
                    details.AppendLine(current.StackTrace);
            }
            return details.ToString();
        }
    }
}
