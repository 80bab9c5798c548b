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
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        public delegate int EnumWindowsProc([MarshalAs(UnmanagedType.SysInt)] IntPtr hwnd, int lParam);

        [DllImport("user32.dll")]
        public static extern long SendMessage(IntPtr hWnd, uint Msg, uint wParam, ref COPYDATASTRUCT lParam);

        [DllImport("user32", EntryPoint = "GetProp")]
        public static extern IntPtr GetProp(IntPtr hwnd, string lpString);

        [DllImport("user32", EntryPoint = "SetProp")]
        public static extern int SetProp(IntPtr hwnd, string lpString, int hData);

        [DllImport("user32", EntryPoint = "RemoveProp")]
        public static extern IntPtr RemoveProp(IntPtr hwnd, string lpString);

        [DllImport("user32", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(int hwnd, StringBuilder lpString, uint bufferSize);

        [DllImport("user32.dll", EntryPoint = "EnumWindows")]
        public static extern int EnumWindows([MarshalAs(UnmanagedType.FunctionPtr)] EnumWindowsProc callback, int lParam);


        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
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
