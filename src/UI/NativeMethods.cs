/*
 * Declares the Unicode user32 SendMessage import whose last argument is marshalled as a string.
 */
using System;
using System.Runtime.InteropServices;

namespace KidsPCGuard.UI
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    }
}
