/*
 * Lists applications registered under a registry key, lets the user start one by mouse or
 * keyboard, and offers a button that runs an uninstaller. When the window loads, BuildAppList
 * reads four registry locations through FindAppsInRegistry. For each subkey, the Path and Class
 * values become a RegisteredApp, which is added to appList unless an equal one is already present.
 * If any apps are found, the list is bound and its first item is selected once its container
 * exists; otherwise a fallback panel is shown. The window also switches between normal and
 * high-contrast resource dictionaries at start and whenever a system user preference changes.
 */
namespace GardaLin
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Microsoft.Win32;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opened under both HKLM and HKCU. Each subkey below it describes one app: a Path value
        /// naming a shortcut file and an optional Class value naming a device class.
        /// </summary>
        private const string regLocation = @"Software\Intel\ICC\Applications";
        /// <summary>
        /// The same path under Wow6432Node, the registry view that 32-bit programs see on 64-bit
        /// Windows. Reading both views finds entries written from either one.
        /// </summary>
        private const string regLocation64 = @"Software\Wow6432Node\Intel\ICC\Applications";
        /// <summary>
        /// This is appended to the executable's own folder, where the installer puts the
        /// uninstaller, so it is found whatever the working directory is.
        /// </summary>
        private const string uninstallLocation = @"\uninstaller\setupICC.exe";
        /// <summary>
        /// Passed verbatim as the uninstaller's command line by UninstallButton_Click.
        /// </summary>
        private const string uninstallArgs = @"-uninstall -confirm -force";

        /// <summary>
        /// Relative resource URIs for the two themes that CheckHighContrastMode chooses between.
        /// </summary>
        private const string normalResources = "Resources/ICC Resources_Normal.xaml";
        private const string highContrastResources = "Resources/ICC Resources_HighContrast.xaml";

        /// <summary>
        /// Filled once by BuildAppList and then used as both DataContext and ItemsSource. Duplicate
        /// checks rely on RegisteredApp.Equals, not on reference identity.
        /// </summary>
        private ObservableCollection<RegisteredApp> appList;

        public MainWindow()
        {
            // The collection is created before anything else, so later handlers never find it
            // null.
            this.appList = new ObservableCollection<RegisteredApp>();
            this.InitializeComponent();
            this.SystemInformation.DataContext = new SystemInformationHelper();
            // Applies the theme that matches the current system setting once at start; later
            // changes arrive through UserPreferenceChanged.
            CheckHighContrastMode();

            try
            {
                // SystemEvents is static and keeps a reference to this handler until it is
                // removed, which OnClosing does. If subscribing throws, the theme simply stays as
                // it was set at start.
                SystemEvents.UserPreferenceChanged += this.SystemEvents_UserPreferenceChanged;
            }
            catch (InvalidOperationException)
            {
                // Noop
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // Noop
            }
        }

        /// <summary>
        /// Unsubscribing here releases the static event's hold on this window. Removing a handler
        /// that was never added does nothing, so this is harmless even when the constructor's
        /// subscription failed.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            SystemEvents.UserPreferenceChanged -= this.SystemEvents_UserPreferenceChanged;
            base.OnClosing(e);
        }

        /// <summary>
        /// UserPreferenceChanged is raised for every preference category, not just accessibility,
        /// so the dictionaries are re-applied on each change.
        /// </summary>
        private void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Always check high contrast mode when the user preference changes
            CheckHighContrastMode();
        }

        /// <summary>
        /// Loads both dictionaries, then uses SystemParameters.HighContrast to pick which one to
        /// remove from the application's merged dictionaries and which to add. It is static because
        /// it touches only application-wide resources. A failure while loading happens before any
        /// Remove or Add, so the merged dictionaries are left unchanged.
        /// </summary>
        public static void CheckHighContrastMode()
        {
            try
            {
                ResourceDictionary normalDict = Application.LoadComponent(new Uri(normalResources, UriKind.Relative)) as ResourceDictionary;
                ResourceDictionary highContrastDict = Application.LoadComponent(new Uri(highContrastResources, UriKind.Relative)) as ResourceDictionary;

                // Both URIs must load as a ResourceDictionary; if either cast yields null, the
                // theme is not touched.
                if (normalDict != null && highContrastDict != null)
                {
                // For keys defined in more than one merged dictionary, the one added last wins. So
                // the chosen theme is appended after the other is removed.
                if (SystemParameters.HighContrast)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(normalDict);
                    Application.Current.Resources.MergedDictionaries.Add(highContrastDict);
                }
                else
                {
                    Application.Current.Resources.MergedDictionaries.Remove(highContrastDict);
                    Application.Current.Resources.MergedDictionaries.Add(normalDict);
                }
                }
            }
            catch (ArgumentException)
            {
                // Noop
            }
            catch (UriFormatException)
            {
                // Noop
            }
            catch (NullReferenceException)
            {
                // Noop
            }
        }

        /// <summary>
        /// Runs once the window's visual tree exists, so the list control can be bound and focused
        /// here.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.BuildAppList();
            // With at least one app, bind the list and select its first entry. With none, show the
            // fallback panel instead.
            if (this.appList.Count > 0)
            {
                this.AppPanelContent.DataContext = this.appList;
                this.AppList.ItemsSource = this.appList;
                // Item containers are generated asynchronously after ItemsSource is set. If they
                // are not ready yet, selection waits for the generator's StatusChanged event;
                // otherwise it happens immediately.
                if (this.AppList.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                {
                        this.AppList.ItemContainerGenerator.StatusChanged += this.ItemContainerGenerator_StatusChanged;
                }
                else
                {
                    this.SelectFirstItem();
                }
            }
            else
            {
                // Hidden keeps the app panel's layout space while making it invisible, unlike
                // Collapsed.
                this.NoAppsContent.Visibility = Visibility.Visible;
                this.AppPanelContent.Visibility = Visibility.Hidden;
                // With no apps listed, the uninstall button is the only action left, so it takes
                // the initial focus.
                this.UninstallButton.Focus();
            }
        }

        /// <summary>
        /// Handler for when the item container generator status changes.
        /// </summary>
        /// <param name="sender">The caller.</param>
        /// <param name="e">The event args.</param>
        private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            // StatusChanged also fires for intermediate generator states, so only
            // ContainersGenerated is acted on. The handler detaches itself so that the selection
            // happens only once.
            if (this.AppList.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                this.AppList.ItemContainerGenerator.StatusChanged -= this.ItemContainerGenerator_StatusChanged;
                this.SelectFirstItem();
            }
        }

        /// <summary>
        /// Selects the first item in the app list.
        /// </summary>
        private void SelectFirstItem()
        {
            // ContainerFromIndex returns null when index 0 has no container, for example an empty
            // list. In that case nothing is selected.
            ListViewItem appItem = this.AppList.ItemContainerGenerator.ContainerFromIndex(0) as ListViewItem;
            if (appItem != null)
            {
                // Selecting and focusing together lets a keyboard user press Enter or Space
                // straight away, which App_KeyUp handles.
                appItem.IsSelected = true;
                appItem.Focus();
            }
        }

        /// <summary>
        /// Builds up the list of Intel applications from the registry.
        /// </summary>
        private void BuildAppList()
        {
            // The keys are read in this order: HKLM, HKCU, HKLM Wow6432Node, HKCU Wow6432Node.
            // FindAppsInRegistry skips an app equal to one already listed, so an app registered in
            // several places appears once.
            try
            {
                // OpenSubKey returns null for a missing key. A using block accepts a null
                // resource, and FindAppsInRegistry treats null as holding no apps.
                using (RegistryKey key32Bit = Registry.LocalMachine.OpenSubKey(regLocation))
                {
                    this.FindAppsInRegistry(key32Bit);
                }

                using (RegistryKey key32BitUserOverride = Registry.CurrentUser.OpenSubKey(regLocation))
                {
                    this.FindAppsInRegistry(key32BitUserOverride);
                }

                using (RegistryKey key64Bit = Registry.LocalMachine.OpenSubKey(regLocation64))
                {
                    this.FindAppsInRegistry(key64Bit);
                }

                using (RegistryKey key64BitUserOverride = Registry.CurrentUser.OpenSubKey(regLocation64))
                {
                    this.FindAppsInRegistry(key64BitUserOverride);
                }
            }
            catch (ArgumentException)
            {
                // An exception from any one open stops the remaining keys from being read, but
                // apps already added stay in the list.
                EventLogHelper.LogMessage("Failed to open the registry keys.", EventLogEntryType.Warning);
            }
            catch (ObjectDisposedException)
            {
                EventLogHelper.LogMessage("Failed to open the registry keys.", EventLogEntryType.Warning);
            }
            catch (System.Security.SecurityException)
            {
                EventLogHelper.LogMessage("User does not have appropriate priveleges.", EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Find registered applications in the given registry key.
        /// </summary>
        /// <param name="key">The registry key to find apps under</param>
        private void FindAppsInRegistry(RegistryKey key)
        {
            try
            {
                if (key != null)
                {
                    // Each subkey has its own try block, so one malformed entry is logged and
                    // skipped without losing the rest. Failures while enumerating the key itself
                    // fall through to the outer handlers.
                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    // An `as string` cast gives null for a missing value or a
                                    // non-string value, and a null Path is logged as missing. A
                                    // null Class reaches Create unchanged and means no device
                                    // check.
                                    string appPath = subKey.GetValue("Path") as string;
                                    string deviceClass = subKey.GetValue("Class") as string;

                                    if (!string.IsNullOrEmpty(appPath))
                                    {
                                        // The FileInfo constructor throws ArgumentException,
                                        // NotSupportedException or PathTooLongException for a
                                        // malformed path. Each is caught per subkey below and
                                        // logged with the subkey name.
                                        FileInfo applicationFile = new FileInfo(appPath);
                                        if (applicationFile.Exists)
                                        {
                                            // Create returns null when the shortcut cannot be read
                                            // or its target fails validation. Contains compares
                                            // through RegisteredApp.Equals on name, target,
                                            // parameters and description.
                                            RegisteredApp app = RegisteredApp.Create(appPath, deviceClass);
                                            if ((app != null) && (!this.appList.Contains(app)))
                                            {
                                                this.appList.Add(app);
                                            }
                                        }
                                        else
                                        {
                                            string msg = "Application shortcut file does not exist: " + appPath;
                                            EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
                                        }
                                    }
                                    else
                                    {
                                        string msg = "Application shortcut path missing from the registry for: " + subKeyName;
                                        EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
                                    }
                                }
                            }
                        }
                        catch (PathTooLongException e)
                        {
                            string msg = "The shortcut path was too long.  " + e.Message;
                            EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
                        }
                        catch (ArgumentException)
                        {
                            string msg = "Invalid application shortcut path in the registry for: " + subKeyName;
                            EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
                        }
                        catch (NotSupportedException)
                        {
                            string msg = "Invalid application shortcut path in the registry for: " + subKeyName;
                            EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
                        }
                    }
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
                string msg = "The shortcut path was too long.  " + e.Message;
                EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
            }
            catch (ArgumentException)
            {
                // The key reference is only read for its text here. Its using block in
                // BuildAppList still owns and disposes it.
                string msg = "Failed to find applications from the registry key: " + key.ToString();
                EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
            }
            catch (ObjectDisposedException)
            {
                string msg = "Failed to find applications from the registry key: " + key.ToString();
                EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
            }
            catch (IOException)
            {
                string msg = "Failed to find applications from the registry key: " + key.ToString();
                EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Hovering moves focus to the item. Focus then selects it through App_GotKeyboardFocus, so
        /// the highlight follows the mouse.
        /// </summary>
        private void App_MouseEnter(object sender, MouseEventArgs e)
        {
            ListViewItem appItem = sender as ListViewItem;
            if (appItem != null)
            {
                appItem.Focus();
            }
        }

        /// <summary>
        /// Keeps selection in step with keyboard focus, whether focus came from Tab, the arrow keys
        /// or hovering.
        /// </summary>
        private void App_GotKeyboardFocus(object sender, KeyboardEventArgs e)
        {
            ListViewItem appItem = sender as ListViewItem;
            if (appItem != null)
            {
                appItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Launches on button release over the item that raised the event. That item's DataContext
        /// is the bound RegisteredApp.
        /// </summary>
        private void App_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListViewItem appItem = sender as ListViewItem;
            if (appItem != null)
            {
                RegisteredApp app = appItem.DataContext as RegisteredApp;
                if (app != null)
                {
                    LaunchApp(app);
                }
            }
        }

        /// <summary>
        /// Using KeyUp rather than KeyDown means a held key launches the app once on release,
        /// instead of once per auto-repeat.
        /// </summary>
        private void App_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Enter and Space launch the app.
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                ListViewItem appItem = sender as ListViewItem;
                if (appItem != null)
                {
                    RegisteredApp app = appItem.DataContext as RegisteredApp;
                    if (app != null)
                    {
                        LaunchApp(app);
                    }
                }
            }
        }

        /// <summary>
        /// Launch the given Intel application.
        /// </summary>
        /// <param name="app">The app to launch.</param>
        private static void LaunchApp(RegisteredApp app)
        {
            // Target and Parameters come from the shortcut that RegisteredApp read. Disposing the
            // Process right after Start releases only this object's handle; the started program
            // keeps running.
            try
            {
                if (app != null)
                {
                    using (var process = new Process())
                    {
                        process.StartInfo.FileName = app.Target;
                        process.StartInfo.Arguments = app.Parameters;
                        process.Start();
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Start throws InvalidOperationException when no file name is set and
                // Win32Exception when the file cannot be run. Both are logged instead of surfacing
                // to the user.
                string msg = "Exception when trying to launch: " + app.Target;
                EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                string msg = "Exception when trying to launch: " + app.Target;
                EventLogHelper.LogMessage(msg, EventLogEntryType.Warning);
            }
        }

        private void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = Path.GetDirectoryName(typeof(MainWindow).Assembly.Location) + uninstallLocation;
                    process.StartInfo.Arguments = uninstallArgs;
                    process.Start();
                }
            }
            catch (InvalidOperationException)
            {
                EventLogHelper.LogMessage("Exception when trying to launch the uninstaller", EventLogEntryType.Warning);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                EventLogHelper.LogMessage("Exception when trying to launch the uninstaller", EventLogEntryType.Warning);
            }

            // Close this window.
            this.Close();
        }
    }
}
