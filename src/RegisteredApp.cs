/*
 * Builds a launchable entry from a shortcut file. Create reads the shortcut through the shell-link
 * COM interfaces, turning advertised shortcuts whose target lies in the Windows installer folder
 * into the installed component's path. It then fills the name, arguments, description and icon.
 * The entry is returned only if its target exists, passes NativeMethods.WinVerifyTrust with a
 * certificate whose simple name equals one fixed string, and, when a device class is given, WMI
 * reports a working matching device. Each step logs its own failure reason and reports false, so
 * Create returns null rather than throwing for the failures it handles.
 */
namespace GardaLin
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Instances come only from Create, so each returned object has passed both SetDataFromShortcut
    /// and IsValid. Properties are set only inside SetDataFromShortcut.
    /// </summary>
    public class RegisteredApp
    {
        public string Name { get; private set; }

        public string Target { get; private set; }

        public string Parameters { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// Null when ConvertIconToBitmapSource could not convert the icon.
        /// </summary>
        public BitmapSource ImageSource { get; private set; }

        /// <summary>
        /// Create a RegisteredApp given the path to a shortcut and the device class.
        /// </summary>
        /// <param name="shortcutPath">Path to the application's shortcut.</param>
        /// <param name="deviceClass">Device class string, used to verify the device is enabled.</param>
        /// <returns>Returns a initialized RegisteredApp, if successful.  Null otherwise.</returns>
        public static RegisteredApp Create(string shortcutPath, string deviceClass)
        {
            // app stays null unless both steps succeed, so the caller gets null on any failure and
            // the half-filled newApp is discarded.
            RegisteredApp app = null;

            RegisteredApp newApp = new RegisteredApp();
            if (!string.IsNullOrEmpty(shortcutPath))
            {
                if (newApp.SetDataFromShortcut(shortcutPath))
                {
                    if (newApp.IsValid(deviceClass))
                    {
                        app = newApp;
                    }
                }
            }
            else
            {
                string msg = "Failed to extract application information because the path to the shortcut was invalid.";
                EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
            }

            return app;
        }

        /// <summary>
        /// Compares Name, Parameters, Target and Description using ordinal string equality;
        /// ImageSource is ignored. MainWindow relies on this to drop duplicate registrations.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool equal = false;
            RegisteredApp app = obj as RegisteredApp;
            if ((app != null) &&
                (this.Name == app.Name) &&
                (this.Parameters == app.Parameters) &&
                (this.Target == app.Target) &&
                (this.Description == app.Description))
            {
                equal = true;
            }

            return equal;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Prevent callers from calling default constructor.
        /// </summary>
        private RegisteredApp()
        {
        }

        /// <summary>
        /// Fills the properties in a fixed order: target, arguments, description, name, then the
        /// version-info fallbacks, then the icon. success is set only after all of these. An
        /// exception partway through therefore leaves some properties set, returns false, and logs
        /// the exception message.
        /// </summary>
        private bool SetDataFromShortcut(string shortcutPath)
        {
            bool success = false;
            string msg = "";

            if (!string.IsNullOrEmpty(shortcutPath))
            {
                // Lower case the 32-bit INSTALLER directory.
                string installerDir = System.Environment.GetEnvironmentVariable("SystemRoot") + "\\installer";
                // Both sides are lower-cased with the current culture, so the Contains test below
                // ignores case. For example, with SystemRoot C:\Windows, a target
                // C:\WINDOWS\Installer\x\app.ico matches c:\windows\installer.
                installerDir = installerDir.ToLower(System.Globalization.CultureInfo.CurrentCulture);

                try
                {
                    // ShellLink is a COM class. Casting the instance to IShellLinkW and to
                    // IPersistFile queries both interfaces on the same object, so Load through one
                    // fills what the other reads.
                    IShellLinkW scObj = (IShellLinkW)new ShellLink();
                    IPersistFile pFile = (IPersistFile)scObj;

                    // Load shortcut
                    pFile.Load(shortcutPath, 0);

                    // Resolve target path
                    WIN32_FIND_DATAW findData = new WIN32_FIND_DATAW();
                    // Targets longer than MAX_PATH are truncated by GetPath.
                    StringBuilder targetBuilder = new StringBuilder(NativeMethods.MAX_PATH);
                    // SLGP_UNCPRIORITY requests the UNC form of the target path where one exists.
                    scObj.GetPath(targetBuilder, targetBuilder.Capacity, out findData, SLGP_FLAGS.SLGP_UNCPRIORITY);

                    this.Target = targetBuilder.ToString();

                    if (!string.IsNullOrEmpty(this.Target))
                    {
                        // A target inside the installer folder marks an advertised shortcut, which
                        // points at a cached file rather than the installed program. Only in that
                        // case is Windows Installer asked for the component path.
                        if (this.Target.ToLower(CultureInfo.CurrentCulture).Contains(installerDir))
                        {
                            uint ret;
                            Guid productCode;
                            string featureId;
                            Guid componentId;

                            // Determine the type of shortcut, if it is a Darwin advertised shortcut
                            // retrieve the path to the component.
                            ret = NativeMethods.GetShortcutTarget(shortcutPath, out productCode, out featureId, out componentId);
                            // Zero means the product and component were found. On any other
                            // result, Target keeps the installer-folder path returned by GetPath.
                            if (ret == 0)
                            {
                                // Format "B" writes each GUID in braces with hyphens, the form
                                // passed here for product and component codes.
                                this.Target = NativeMethods.GetComponentPath(productCode.ToString("B"), componentId.ToString("B"));
                                if (!string.IsNullOrEmpty(this.Target))
                                {
                                    this.Target = this.Target.ToLower(CultureInfo.CurrentCulture);
                                }
                            }
                        }

                        // Resolve arguments
                        StringBuilder argumentsBuilder = new StringBuilder(1024);
                        // Capacity is passed as the buffer size, so the shell writes no more than
                        // 1024 characters into it. The same limit applies to the description
                        // below.
                        scObj.GetArguments(argumentsBuilder, argumentsBuilder.Capacity);
                        this.Parameters = argumentsBuilder.ToString();

                        // Resolve description
                        StringBuilder descBuilder = new StringBuilder(1024);
                        scObj.GetDescription(descBuilder, descBuilder.Capacity);
                        this.Description = descBuilder.ToString();

                        // Resolve name.  Will prefer the localized name when possible.
                        this.Name = NativeMethods.GetLocalizedName(shortcutPath);
                        if (string.IsNullOrEmpty(this.Name))
                        {
                            this.Name = System.IO.Path.GetFileNameWithoutExtension(shortcutPath);
                        }

                        // Get more detailed version information
                        FileVersionInfo verInfo = FileVersionInfo.GetVersionInfo(this.Target);

                        // Check to see if we have a file name or use version info
                        if (string.IsNullOrEmpty(this.Name) && (verInfo != null) && (verInfo.ProductName != null))
                        {
                            this.Name = verInfo.ProductName;
                        }

                        // Attempt to resolve the description and use version info instead.
                        if (string.IsNullOrEmpty(this.Description) && (verInfo != null) && (verInfo.FileDescription != null))
                        {
                            this.Description = verInfo.FileDescription;
                        }

                        // Get the associated icon
                        using (System.Drawing.Icon appIcon = System.Drawing.Icon.ExtractAssociatedIcon(this.Target))
                        {
                            this.ImageSource = ConvertIconToBitmapSource(appIcon);
                        }

                        success = true;
                    }
                    else
                    {
                        msg = "Invalid target path";
                    }
                }
                catch (ArgumentNullException e)
                {
                    msg = e.Message;
                }
                catch (System.Security.SecurityException e)
                {
                    msg = e.Message;
                }
                catch (FileNotFoundException e)
                {
                    msg = e.Message;
                }
                catch (ArgumentException e)
                {
                    msg = e.Message;
                }
                catch (COMException e)
                {
                    msg = e.Message;
                }
            }
            else
            {
                msg = "Shortcut path was null";
            }

            // Each handled failure sets msg, so the single log line combines the shortcut path
            // with a reason.
            if (!success)
            {
                string errorMsg = "Failed to extract application information from the following shortcut: ";
                errorMsg += shortcutPath;
                errorMsg += " due to the following error: ";
                errorMsg += msg;
                EventLogHelper.LogMessage(errorMsg, EventLogEntryType.Warning);
            }

            return success;
        }

        /// <summary>
        /// A null icon falls back to the generic application icon. The result is null only when the
        /// conversion throws ArgumentException.
        /// </summary>
        private static BitmapSource ConvertIconToBitmapSource(System.Drawing.Icon appIcon)
        {
            BitmapSource bitmap = null;

            if (appIcon == null)
            {
                appIcon = System.Drawing.SystemIcons.Application;
            }

            try
            {
                // Get icon as a bitmap then as a BitmapSource
                using (Bitmap icon = appIcon.ToBitmap())
                {
                    // GetHbitmap returns a GDI handle owned by the caller, and
                    // CreateBitmapSourceFromHBitmap copies the pixels from it, so the handle is
                    // deleted afterwards.
                    IntPtr hBitmap = icon.GetHbitmap();
                    try
                    {
                        // Sizing to the bitmap's own width and height keeps the icon's native
                        // resolution, for example 32 by 32.
                        BitmapSizeOptions sizeOptions = BitmapSizeOptions.FromWidthAndHeight(icon.Width, icon.Height);
                        bitmap = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, sizeOptions);
                    }
                    finally
                    {
                        // DeleteObject runs in finally so the GDI handle is released even when the
                        // conversion throws.
                        NativeMethods.DeleteObject(hBitmap);
                    }
                }
            }
            catch (ArgumentException)
            {
                // Icons with unusual sizes don't work.
            }

            return bitmap;
        }

        /// <summary>
        /// Checks that the target application exists, has a valid signature, and has a valid device class.
        /// </summary>
        /// <returns>Returns true if the app is valid.</returns>
        private bool IsValid(string deviceClass)
        {
            bool success = false;
            string msg = "";

            try
            {
                FileInfo file = new FileInfo(this.Target);
                if (file != null && file.Exists)
                {
                    if (this.HasValidSignature())
                    {
                        if (!string.IsNullOrEmpty(deviceClass))
                        {
                            success = CheckDeviceClass(deviceClass);
                        }
                        else
                        {
                            success = true;
                        }
                    }
                }
                else
                {
                    msg = "Target file does not exist";
                }
            }
            catch (System.Security.SecurityException)
            {
                EventLogHelper.LogMessage("User does not have appropriate priveleges.", EventLogEntryType.Warning);
            }
            catch (UnauthorizedAccessException)
            {
                EventLogHelper.LogMessage("User does not have appropriate priveleges.", EventLogEntryType.Error);
            }
            catch (PathTooLongException e)
            {
                string eventLogMsg = "The application target path is too long.  ";
                eventLogMsg += e.Message;
                EventLogHelper.LogMessage(eventLogMsg, EventLogEntryType.Warning);
            }
            catch (ArgumentException)
            {
                string eventLogMsg = "The application has an invalid target: " + this.Target;
                EventLogHelper.LogMessage(eventLogMsg, EventLogEntryType.Warning);
            }
            catch (NotSupportedException)
            {
                string eventLogMsg = "The application has an invalid target: " + this.Target;
                EventLogHelper.LogMessage(eventLogMsg, EventLogEntryType.Warning);
            }

            if (!success && !string.IsNullOrEmpty(msg))
            {
                string eventLogMsg = "Invalid target application: ";
                eventLogMsg += (this.Target + " ");
                eventLogMsg += "due to the following error: ";
                eventLogMsg += msg;
                EventLogHelper.LogMessage(eventLogMsg, EventLogEntryType.Warning);
            }

            return success;
        }

        /// <summary>
        /// Verify that the target app has a valid (Intel) signature.
        /// </summary>
        /// <returns>Returns true if the signature is an Intel signature and is valid.</returns>
        private bool HasValidSignature()
        {
            bool success = false;
            string msg = "";
            try
            {
                if (NativeMethods.WinVerifyTrust(this.Target))
                {
                    // CreateFromSignedFile throws CryptographicException for a file with no
                    // signature, which is caught below.
                    X509Certificate cert = X509Certificate.CreateFromSignedFile(this.Target);
                    if (cert != null)
                    {
                        X509Certificate2 cert2 = new X509Certificate2(cert);
                        if (cert2 != null)
                        {
                            string subject = cert2.GetNameInfo(X509NameType.SimpleName, false);
                            // The whole signer name must match, so a name that only begins with
                            // the company name is rejected.
                            if (subject == "Intel Corporation")
                            {
                                success = true;
                            }
                            else
                            {
                                msg = "Signature is not from Intel";
                            }
                        }
                    }
                }
                else
                {
                    msg = "Signature did not verify";
                }
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                // The exception message becomes the logged reason.
                success = false;
                msg = e.Message;
            }

            if (!success)
            {
                string eventLogMsg = "Invalid target application: ";
                eventLogMsg += (this.Target + " ");
                eventLogMsg += "due to the following error: ";
                eventLogMsg += msg;
                EventLogHelper.LogMessage(eventLogMsg, EventLogEntryType.Warning);
            }

            return success;
        }

        /// <summary>
        /// Check that the device class exists and is funcional.
        /// </summary>
        /// <param name="deviceClass">The device class string.</param>
        /// <returns>Returns true if the device class is valid and is enabled.</returns>
        private static bool CheckDeviceClass(string deviceClass)
        {
            try
            {
                string wmiClassName = deviceClass;

                switch (deviceClass.ToUpperInvariant())
                {
                    case "DISPLAY":
                        wmiClassName = "Win32_VideoController";
                        break;

                    case "SCSIADAPTER":
                        wmiClassName = "Win32_SCSIController";
                        break;

                    case "NETWORKADAPTER":
                        wmiClassName = "Win32_NetworkAdapter";
                        break;
                    default: break;
                }

                // The name is concatenated into a WQL query, so only letters, digits and
                // underscores are accepted. "Win32_Fan" passes, while a name containing a space is
                // rejected.
                foreach (char ch in wmiClassName)
                {
                    if (!char.IsLetterOrDigit(ch) && ch != '_')
                    {
                        EventLogHelper.LogMessage("Invalid device class name: " + deviceClass, EventLogEntryType.Warning);
                        return false;
                    }
                }

                // An empty class name skips the query and returns false without logging.
                if (!string.IsNullOrEmpty(wmiClassName))
                {
                    ObjectQuery query = new ObjectQuery("SELECT * FROM " + wmiClassName);
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                    using (ManagementObjectCollection devices = searcher.Get())
                    {
                        foreach (ManagementObject device in devices)
                        {
                            if (device != null)
                            {
                                try
                                {
                                    // In WMI, ConfigManagerErrorCode 0 means the device is
                                    // working. A class that lacks this property or PNPDeviceID
                                    // throws on the indexer; the inner catch logs that and moves
                                    // on to the next instance.
                                    uint errorCode = Convert.ToUInt32(device["ConfigManagerErrorCode"], CultureInfo.CurrentCulture);
                                    if (errorCode == 0)
                                    {
                                        string pnpDeviceId = Convert.ToString(device["PNPDeviceID"], CultureInfo.CurrentCulture);
                                        if (!string.IsNullOrEmpty(pnpDeviceId) && pnpDeviceId.Contains("VEN_8086"))
                                        {
                                            return true;
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    EventLogHelper.LogMessage("Exception when retrieving the device class information because the class name is invalid = " + deviceClass, EventLogEntryType.Warning);
                                }
                            }
                        }
                    }

                    // Reached when no instance qualified, including when the query returns no
                    // instances.
                    EventLogHelper.LogMessage("Could not find an enabled Intel device, given class: " + deviceClass, EventLogEntryType.Warning);
                }
            }
            catch (Exception e)
            {
                EventLogHelper.LogMessage("Exception when retrieving the device class information, message = " + e.Message, EventLogEntryType.Warning);
            }

            return false;
        }
    }
}
