namespace GardaLin
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Management;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Facts about this machine for the system information column, read once through WMI when
    /// the instance is made.
    /// </summary>
    public class SystemInformationHelper
    {
        /// <summary>
        /// Reads the four values; one whose query fails stays empty.
        /// </summary>
        public SystemInformationHelper()
        {
            this.Processor = Query("Win32_Processor", "Name");
            this.Graphics = Query("Win32_VideoController", "Name");
            this.OperatingSystemName = Query("Win32_OperatingSystem", "Caption");

            ulong memoryBytes;
            if (ulong.TryParse(Query("Win32_ComputerSystem", "TotalPhysicalMemory"), NumberStyles.None, CultureInfo.InvariantCulture, out memoryBytes))
            {
                this.Memory = string.Format(CultureInfo.CurrentCulture, "{0:0.0} GB", memoryBytes / 1073741824.0);
            }
            else
            {
                this.Memory = string.Empty;
            }
        }

        /// <summary>
        /// The processor's name.
        /// </summary>
        public string Processor { get; private set; }

        /// <summary>
        /// The names of all video adapters, one to a line.
        /// </summary>
        public string Graphics { get; private set; }

        /// <summary>
        /// The total physical memory in GB.
        /// </summary>
        public string Memory { get; private set; }

        /// <summary>
        /// The operating system's caption.
        /// </summary>
        public string OperatingSystemName { get; private set; }

        /// <summary>
        /// Reads one property of every instance of a WMI class.
        /// </summary>
        /// <param name="className">The WMI class name.</param>
        /// <param name="propertyName">The property to read.</param>
        /// <returns>The values one to a line, or an empty string when the query fails.</returns>
        private static string Query(string className, string propertyName)
        {
            List<string> values = new List<string>();
            try
            {
                ObjectQuery query = new ObjectQuery("SELECT " + propertyName + " FROM " + className);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    values.Add(Convert.ToString(item[propertyName], CultureInfo.InvariantCulture));
                }
            }
            catch (ManagementException e)
            {
                EventLogHelper.LogMessage("Failed to read " + className + "." + propertyName + ": " + e.Message, EventLogEntryType.Warning);
                return string.Empty;
            }
            catch (COMException e)
            {
                EventLogHelper.LogMessage("Failed to read " + className + "." + propertyName + ": " + e.Message, EventLogEntryType.Warning);
                return string.Empty;
            }

            return string.Join(Environment.NewLine, values);
        }
    }
}
