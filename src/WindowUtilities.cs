/*
 * Helpers for WPF windows that work through the window's handle and user32: removing the control
 * box (the system menu with its close button) and raising the window above the others.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace InstallerUtilities
{
    internal static class WindowUtilities
    {
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        /// <summary>
        /// The window has no handle until its source is initialized, so the style is changed then.
        /// </summary>
        public static void RemoveControlBox(Window window)
        {
            window.SourceInitialized += (sender, args) =>
            {
                IntPtr hWnd = new WindowInteropHelper(window).Handle;
                SetWindowLong(hWnd, GWL_STYLE, GetWindowLong(hWnd, GWL_STYLE) & ~WS_SYSMENU);
            };
        }

        public static void BringWindowToTop(Window window)
        {
            BringWindowToTop(new WindowInteropHelper(window).Handle);
        }
    }
}
