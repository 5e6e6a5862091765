/*
 * Writes a message to the Windows Application event log under the product name, as an error or an
 * information entry, ignoring any failure.
 */
using System.Diagnostics;
using ObteVan.Connect.Host.LocalizeResources;

namespace ObteVan.Connect.Host
{
    internal class Logger
    {
        public static void LogEvent(bool error, string message)
        {
            try
            {
                if (!EventLog.SourceExists(ApplicationStrings.ProductName))
                {
                    // Creating a source needs administrative rights; without them this throws and
                    // the entry is dropped.
                    EventLog.CreateEventSource(ApplicationStrings.ProductName, "Application");

                }
               
                EventLog.WriteEntry(ApplicationStrings.ProductName, message, error ? EventLogEntryType.Error : EventLogEntryType.Information);
            }
            catch
            {
             //Security constraints: Failure is ignored.
            }
        }
    }
}
