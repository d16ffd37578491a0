/*
 * Writes messages to the Windows event log under one fixed source name. Callers throughout the
 * program use it from their own catch blocks.
 */
namespace GardaLin
{
    using System;
    using System.Diagnostics;

    public sealed class EventLogHelper
    {
        private const string sourceName = "GardaLin";

        /// <summary>
        /// Prevent the compiler from declaring a public default constructor.
        /// </summary>
        private EventLogHelper()
        {
        }

        public static void LogMessage(string message, EventLogEntryType type)
        {
            try
            {
                // An entry is written only if the source is already registered, and nothing here
                // creates it. Lookup and write failures are caught below, so logging never throws
                // into the caller.
                if (EventLog.SourceExists(sourceName))
                {
                    EventLog.WriteEntry(sourceName, message, type);
                }
            }
            catch (System.Security.SecurityException)
            {
                // Noop
            }
            catch (ArgumentException)
            {
                // Noop
            }
            catch (InvalidOperationException)
            {
                // Noop
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Noop
            }
        }
    }
}
