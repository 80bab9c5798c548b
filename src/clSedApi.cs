/*
 * Declares the COM-facing contracts of a module client and the native Win32 calls it relies on.
 * Through the client, callers can get one or many unique IDs and send a string request that comes
 * back as a response object carrying a status code, a description, text and a length. The interop
 * class covers three groups of native calls: sending data to another window with a copy-data
 * structure, working with window properties and enumerating windows, and checking a file's
 * Authenticode signature with WinVerifyTrust. A separate interface declares a key-and-request
 * processor for interprocess use.
 */
using System;
using System.Text;
using System.Timers;
using System.Xml.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace clSedApi
{
    #region Exposed IModule Interfaces____________________________________________________

    /// <summary>
    /// Because the interface is dual, clients can call it through its vtable or late-bound through
    /// IDispatch; the fixed GUID and DispId values are what existing clients bind to, so they must
    /// stay unchanged.
    /// </summary>
    [ComVisible(true),      //telling assembly to expose interface to COM
     Guid("44D98EEC-21C1-41CF-8476-E11230C3B47A"),  //explict GUID, less chance to conflict
     InterfaceType(ComInterfaceType.InterfaceIsDual)]  
    public interface IModuleClient    //must be public to be visible to COM
    {
        [DispId(1)] 
        string GetUniqueID();
        [DispId(2)]
        string[] GetUniqueIds(int numberOfIds);

        [DispId(3)]
        IModuleResponse GetResponse(string request);
    }

    /// <summary>
    /// The flag setter sits on a second interface with its own GUID, so the layout of IModuleClient
    /// that clients already use is left intact.
    /// </summary>
    [ComVisible(true),      //telling assembly to expose interface to COM
    Guid("741F9892-9C9A-4D98-A0EA-BE603A60EB21"),  //explict GUID, less chance to conflict
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IModuleClient2
    {
        [DispId(1)]
        void SetInstallPromptFlag(bool flag);
    }

    [ComVisible(true),      //telling assembly to expose interface to COM
     Guid("34D9C3F3-B0D4-4F27-959B-2ED3998AACF6"),  //explict GUID, less chance to conflict
     InterfaceType(ComInterfaceType.InterfaceIsDual)]  
    public interface IModuleResponse    //must be public to be visible to COM
    {
        [DispId(1)]
        int GetStatusCode();
        [DispId(2)]
        string GetStatusDescription();
        [DispId(3)]
        string GetResponseText();
        [DispId(4)]
        int GetResponseLength();
    }



    #endregion
    #region Win32 Interop_____________________________________________________

    [ComVisible(false)]
    public class Win32
    {
        /// <summary>
        /// The fields are marshalled in declaration order to match the native layout, and cbData is
        /// the byte count of the buffer that lpData points to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Returning nonzero continues the enumeration and returning zero stops it; the delegate
        /// must stay referenced until EnumWindows returns.
        /// </summary>
        public delegate int EnumWindowsProc([MarshalAs(UnmanagedType.SysInt)] IntPtr hwnd, int lParam);

        [DllImport("user32.dll")]
        public static extern long SendMessage(IntPtr hWnd, uint Msg, uint wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32", EntryPoint = "GetProp")]
        public static extern IntPtr GetProp(IntPtr hwnd, string lpString);

        [DllImport("user32", EntryPoint = "SetProp")]
        public static extern int SetProp(IntPtr hwnd, string lpString, int hData);

        [DllImport("user32", EntryPoint = "RemoveProp")]
        public static extern IntPtr RemoveProp(IntPtr hwnd, string lpString);

        /// <summary>
        /// bufferSize is a count of characters that includes the terminator, so the StringBuilder
        /// needs at least that capacity.
        /// </summary>
        [DllImport("user32", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(int hwnd, StringBuilder lpString, uint bufferSize);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        public static extern int EnumWindows([MarshalAs(UnmanagedType.FunctionPtr)] EnumWindowsProc callback, int lParam);


        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// cbStruct is filled from the marshalled size so WinVerifyTrust can validate the
        /// structure, and the Unicode charset makes the path a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class WINTRUST_FILE_INFO
        {
            public int cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class WINTRUST_DATA
        {
            public int cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice = 2;      //WTD_UI_NONE
            public int fdwRevocationChecks; //WTD_REVOKE_NONE
            public int dwUnionChoice = 1;   //WTD_CHOICE_FILE
            /// <summary>
            /// Because dwUnionChoice selects the file member, this must point to an unmanaged copy
            /// of a WINTRUST_FILE_INFO.
            /// </summary>
            public IntPtr pFile;            //WINTRUST_FILE_INFO
            /// <summary>
            /// Left at zero (ignore), so no state handle is kept that would later have to be
            /// closed.
            /// </summary>
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
        }

        /// <summary>
        /// Selects the standard Authenticode policy provider.
        /// </summary>
        public static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// WinVerifyTrust reports this when the file's hash no longer matches its signature.
        /// </summary>
        public const uint TRUST_E_BAD_DIGEST = 0x80096010;

        /// <summary>
        /// Returns zero when the file verifies, and the GUID is passed as a pointer to the
        /// structure.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        public static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, WINTRUST_DATA pWVTData);
    }
    #endregion
    #region Interprocess Communication Interface
    [ComVisible(false) ]
    public interface IInterprocessCommunication
    {
        int Process(string key, string request, out string response);
    }
    #endregion
}
