/*
 * Reaches ShellExecute through a chain of COM calls, each working on the previous call's result.
 * ShellWindows finds the desktop window, and that window's service provider yields the top-level
 * shell browser. The browser's active view hands back an automation object, and late-bound calls
 * go from it to Shell.Application and then to ShellExecute. The private interfaces declare only
 * the vtable slots these calls use.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ImprovedSetup.S2Libs.SystemUtilities
{
    /// <summary>
    /// Starts a file as the desktop user while the setup runs elevated: the running Explorer shell
    /// starts it, so it gets Explorer's token rather than the setup's. The desktop's shell view is
    /// reached through ShellWindows, and its Shell.Application object runs ShellExecute. Windows only.
    /// </summary>
    public static class StartProcessUnelevatedThruExplorer
    {
        /// <summary>
        /// Win32 shell values: SWC_DESKTOP and SWFO_NEEDDISPATCH steer FindWindowSW, CSIDL_DESKTOP
        /// is its location, SVGIO_BACKGROUND picks the view's background object and SW_SHOWNORMAL
        /// is ShellExecute's show flag.
        /// </summary>
        private const int SWC_DESKTOP = 8;
        private const int SWFO_NEEDDISPATCH = 1;
        private const int CSIDL_DESKTOP = 0;
        private const uint SVGIO_BACKGROUND = 0;
        private const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// CLSID of the ShellWindows class, the top-level browser service ID and IDispatch's
        /// interface ID.
        /// </summary>
        private static readonly Guid ShellWindowsClassId = new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
        private static readonly Guid SID_STopLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
        private static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");

        public static void ExecuteProcessUnElevated(string fileName, string arguments, string workingDirectory)
        {
            // A COM class with no managed type is created late-bound, from the Type that its CLSID
            // yields.
            var shellWindows = (IShellWindows)Activator.CreateInstance(Type.GetTypeFromCLSID(ShellWindowsClassId));
            // FindWindowSW takes VARIANT locations by reference, so the values are boxed in object
            // locals; the returned window handle is discarded.
            object location = CSIDL_DESKTOP;
            object locationRoot = null;
            var desktop = (IServiceProvider)shellWindows.FindWindowSW(ref location, ref locationRoot, SWC_DESKTOP, out _, SWFO_NEEDDISPATCH);

            // Static readonly GUIDs cannot be passed by ref, so they are copied into locals first.
            Guid service = SID_STopLevelBrowser;
            Guid shellBrowserId = typeof(IShellBrowser).GUID;
            var shellBrowser = (IShellBrowser)desktop.QueryService(ref service, ref shellBrowserId);

            Guid dispatchId = IID_IDispatch;
            // Asked for as IDispatch, the background item is the desktop folder view's automation
            // object, whose Application property is Shell.Application.
            object folderView = shellBrowser.QueryActiveShellView().GetItemObject(SVGIO_BACKGROUND, ref dispatchId);
            object shell = folderView.GetType().InvokeMember("Application", BindingFlags.GetProperty, null, folderView, null);
            // No interop type declares these members, so reflection invokes them by name; the
            // empty operation string makes ShellExecute use the default verb.
            shell.GetType().InvokeMember("ShellExecute", BindingFlags.InvokeMethod, null, shell,
                new object[] { fileName, arguments, workingDirectory, string.Empty, SW_SHOWNORMAL });
        }

        // The _VtblGapN_M members skip the interface slots that are not called.

        [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IShellWindows
        {
            /// <summary>
            /// IShellWindows has eight members of its own, from Count to OnActivated, ahead of
            /// FindWindowSW.
            /// </summary>
            void _VtblGap1_8();

            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW([MarshalAs(UnmanagedType.Struct)] ref object pvarLoc, [MarshalAs(UnmanagedType.Struct)] ref object pvarLocRoot,
                int swClass, out int pHWND, int swfwOptions);
        }

        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProvider
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            object QueryService(ref Guid guidService, ref Guid riid);
        }

        [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowser
        {
            /// <summary>
            /// IOleWindow's two methods and ten of IShellBrowser's own come before
            /// QueryActiveShellView.
            /// </summary>
            void _VtblGap1_12();

            IShellView QueryActiveShellView();
        }

        [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellView
        {
            /// <summary>
            /// IOleWindow's two methods and ten of IShellView's own come before GetItemObject.
            /// </summary>
            void _VtblGap1_12();

            [return: MarshalAs(UnmanagedType.Interface)]
            object GetItemObject(uint uItem, ref Guid riid);
        }
    }
}
