namespace GardaLin
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Calls into wintrust.dll, msi.dll, shell32.dll, user32.dll, kernel32.dll and gdi32.dll for
    /// RegisteredApp.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// A GUID in braces with its terminating null; also MAX_FEATURE_CHARS + 1.
        /// </summary>
        private const int GuidBufferLength = 39;

        internal const int MAX_PATH = 260;

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        private const int INSTALLSTATE_MOREDATA = -3;
        private const int INSTALLSTATE_LOCAL = 3;
        private const int INSTALLSTATE_SOURCE = 4;

        private const uint LOAD_LIBRARY_AS_DATAFILE = 0x2;

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Verifies the Authenticode signature of a file, without UI and without revocation checks.
        /// </summary>
        /// <param name="fileName">Path of the file to verify.</param>
        /// <returns>Returns true only when WinVerifyTrust reports the signature as trusted.</returns>
        public static bool WinVerifyTrust(string fileName)
        {
            int fileInfoSize = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
            fileInfo.cbStruct = (uint)fileInfoSize;
            fileInfo.pcwszFilePath = fileName;

            IntPtr fileInfoPtr = Marshal.AllocHGlobal(fileInfoSize);
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            try
            {
                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_NONE;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = fileInfoPtr;
                data.dwStateAction = WTD_STATEACTION_VERIFY;

                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

                // The verify call keeps state data that only a close call frees.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);

                return result == 0;
            }
            finally
            {
                Marshal.DestroyStructure(fileInfoPtr, typeof(WINTRUST_FILE_INFO));
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        /// <summary>
        /// Reads the product code, feature id and component code of a Windows Installer advertised
        /// shortcut.
        /// </summary>
        /// <param name="shortcutPath">Path of the shortcut.</param>
        /// <param name="productCode">The product code, or Guid.Empty.</param>
        /// <param name="featureId">The feature id, or null.</param>
        /// <param name="componentId">The component code, or Guid.Empty.</param>
        /// <returns>The result of MsiGetShortcutTarget; 0 on success.</returns>
        public static uint GetShortcutTarget(string shortcutPath, out Guid productCode, out string featureId, out Guid componentId)
        {
            productCode = Guid.Empty;
            featureId = null;
            componentId = Guid.Empty;

            StringBuilder product = new StringBuilder(GuidBufferLength);
            StringBuilder feature = new StringBuilder(GuidBufferLength);
            StringBuilder component = new StringBuilder(GuidBufferLength);
            uint result = MsiGetShortcutTarget(shortcutPath, product, feature, component);
            if (result == 0)
            {
                Guid.TryParse(product.ToString(), out productCode);
                featureId = feature.ToString();
                Guid.TryParse(component.ToString(), out componentId);
            }

            return result;
        }

        /// <summary>
        /// Finds the installed path of a Windows Installer component.
        /// </summary>
        /// <param name="productCode">The product code, in braces.</param>
        /// <param name="componentId">The component code, in braces.</param>
        /// <returns>The path when the component is installed locally or runs from source; null otherwise.</returns>
        public static string GetComponentPath(string productCode, string componentId)
        {
            uint length = MAX_PATH;
            StringBuilder path = new StringBuilder((int)length);
            int state = MsiGetComponentPath(productCode, componentId, path, ref length);
            if (state == INSTALLSTATE_MOREDATA)
            {
                // The reported length leaves out the terminating null.
                length++;
                path = new StringBuilder((int)length);
                state = MsiGetComponentPath(productCode, componentId, path, ref length);
            }

            if (state == INSTALLSTATE_LOCAL || state == INSTALLSTATE_SOURCE)
            {
                return path.ToString();
            }

            return null;
        }

        /// <summary>
        /// Reads the localized name that the shell shows for a file.
        /// </summary>
        /// <param name="shortcutPath">Path of the file.</param>
        /// <returns>The localized name, or null when the file has none or a call fails.</returns>
        public static string GetLocalizedName(string shortcutPath)
        {
            StringBuilder module = new StringBuilder(MAX_PATH);
            int stringId;
            if (SHGetLocalizedName(shortcutPath, module, (uint)module.Capacity, out stringId) != 0 || module.Length == 0)
            {
                return null;
            }

            IntPtr library = LoadLibraryEx(Environment.ExpandEnvironmentVariables(module.ToString()), IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
            if (library == IntPtr.Zero)
            {
                return null;
            }

            try
            {
                StringBuilder name = new StringBuilder(MAX_PATH);
                if (LoadString(library, (uint)stringId, name, name.Capacity) > 0)
                {
                    return name.ToString();
                }

                return null;
            }
            finally
            {
                FreeLibrary(library);
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        [DllImport("msi.dll", EntryPoint = "MsiGetShortcutTargetW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiGetShortcutTarget(string szShortcutPath, StringBuilder szProductCode, StringBuilder szFeatureId, StringBuilder szComponentCode);

        [DllImport("msi.dll", EntryPoint = "MsiGetComponentPathW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int MsiGetComponentPath(string szProduct, string szComponent, StringBuilder lpPathBuf, ref uint pcchBuf);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SHGetLocalizedName(string pszPath, StringBuilder pszResModule, uint cch, out int pidsRes);

        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryExW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern IntPtr LoadLibraryEx(string lpLibFileName, IntPtr hFile, uint dwFlags);

        [DllImport("user32.dll", EntryPoint = "LoadStringW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int cchBufferMax);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FreeLibrary(IntPtr hLibModule);

        /// <summary>
        /// Deletes a GDI object, such as the bitmap handle that Bitmap.GetHbitmap returns.
        /// </summary>
        /// <param name="hObject">The GDI object's handle.</param>
        /// <returns>Returns true when the object was deleted.</returns>
        [DllImport("gdi32.dll", ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeleteObject(IntPtr hObject);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }

    /// <summary>
    /// The shell's link object (CLSID_ShellLink); create it with new and cast it to IShellLinkW or
    /// IPersistFile.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }

    /// <summary>
    /// IShellLinkW, declared in its vtable order up to GetArguments, the last method called.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    internal interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, out WIN32_FIND_DATAW pfd, SLGP_FLAGS fFlags);

        void GetIDList(out IntPtr ppidl);

        void SetIDList(IntPtr pidl);

        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);

        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);

        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);

        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
    }

    /// <summary>
    /// The file data that IShellLinkW.GetPath fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WIN32_FIND_DATAW
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NativeMethods.MAX_PATH)]
        public string cFileName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    /// <summary>
    /// Flags for IShellLinkW.GetPath.
    /// </summary>
    internal enum SLGP_FLAGS : uint
    {
        /// <summary>
        /// Gets the path in UNC form where it has one.
        /// </summary>
        SLGP_UNCPRIORITY = 0x2,
    }
}
