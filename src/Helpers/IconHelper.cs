/*
 * Loads an icon from the system shell32.dll by its index through a native shell32 call, and wraps
 * the returned native handle as a managed Icon.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ideal.Helpers
{
    public static class IconHelper
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, int nIconIndex);

        public static Icon GetShellIcon(int index)
        {
            IntPtr hIcon = ExtractIcon(IntPtr.Zero, @"C:\Windows\System32\shell32.dll", index);
            return Icon.FromHandle(hIcon);
        }
    }
}
