/*
 * Wraps user32, kernel32 and shcore calls used to watch and steer the desktop: how long input has
 * been idle, which process owns the foreground window, a window's title and class, raising a
 * window above others, and reading a process's image path. The helper methods turn native failures
 * into neutral results (zero, an empty string, false) instead of exceptions, so a caller polling
 * on a timer can treat a failure as nothing known. DpiAwareness does its work only on its first
 * call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace KidsPCGuard.Core
{
    internal static class Native
    {
        /// <summary>
        /// cbSize must hold the struct's size before GetLastInputInfo is called, which IdleSeconds
        /// sets; dwTime is the tick count in milliseconds of the last input event.
        /// </summary>
        public struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern int GetClassNameW(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// ShowWindow commands; ForceForeground uses SW_RESTORE so a minimized window is restored
        /// before it is raised.
        /// </summary>
        public const int SW_SHOW = 5;
        public const int SW_RESTORE = 9;
        public const int SW_MINIMIZE = 6;
        public const int SW_SHOWNA = 8;

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool BringWindowToTop(IntPtr hWnd);

        /// <summary>
        /// Declared to return IntPtr although the native function returns a BOOL;
        /// SetWindowPosTopmost treats any non-zero value as success.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Special insert-after handles for SetWindowPos: -1 puts a window in the topmost band and
        /// -2 takes it back out.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int awareness);

        /// <summary>
        /// Flags combine by OR; SetWindowPosTopmost passes 1|2|16|64 = 83 to change only z-order,
        /// without moving, resizing or activating, while making sure the window is shown.
        /// </summary>
        public const uint SWP_NOSIZE = 1u;
        public const uint SWP_NOMOVE = 2u;
        public const uint SWP_NOACTIVATE = 16u;
        public const uint SWP_SHOWWINDOW = 64u;

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool LockWorkStation();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageNameW(IntPtr hProcess, uint dwFlags, StringBuilder lpExeName, ref uint lpdwSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 4096u;
        private const uint PROCESS_QUERY_INFORMATION = 1024u;
        private const uint PROCESS_VM_READ = 16u;

        /// <summary>
        /// Returns whole seconds since the last keyboard or mouse input, or 0 when the call fails.
        /// Both ticks are 32-bit unsigned milliseconds, so the subtraction stays right across the
        /// tick counter's wrap: with dwTime 4294967000 and the tick wrapped to 296, diff is 592 ms
        /// and the result 0; with dwTime 2000 and tick 5000 the result is 3.
        /// </summary>
        public static int IdleSeconds()
        {
            LASTINPUTINFO li = default(LASTINPUTINFO);
            li.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
            if (!GetLastInputInfo(ref li))
            {
                return 0;
            }
            // TickCount is a signed int that turns negative after about 24.9 days; in the default
            // unchecked context the cast keeps its bits, so it lines up with the unsigned dwTime.
            uint tick = (uint)Environment.TickCount;
            uint diff = tick - li.dwTime;
            return (int)(diff / 1000u);
        }

        public static bool SetWindowPosTopmost(IntPtr hWnd, bool topmost)
        {
            return SetWindowPos(hWnd, topmost ? HWND_TOPMOST : HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_SHOWWINDOW) != IntPtr.Zero;
        }

        /// <summary>
        /// The 512-char buffer includes the terminator, so at most 511 characters come back and
        /// longer titles are cut short; a window with no title and a failed call both give an empty
        /// string.
        /// </summary>
        public static string GetWindowTitle(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(512);
            int len = GetWindowTextW(hWnd, sb, sb.Capacity);
            if (len <= 0)
            {
                return string.Empty;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same pattern as GetWindowTitle with a 256-char buffer.
        /// </summary>
        public static string GetWindowClass(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
            {
                return string.Empty;
            }
            StringBuilder sb = new StringBuilder(256);
            int len = GetClassNameW(hWnd, sb, sb.Capacity);
            if (len <= 0)
            {
                return string.Empty;
            }
            return sb.ToString();
        }

        public static void ForceForeground(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
            {
                return;
            }
            try
            {
                const byte VK_MENU = 0x12;
                const uint KEYEVENTF_KEYUP = 0x0002;
                // A synthetic Alt tap counts as fresh input for this process, so the later
                // SetForegroundWindow call is allowed. The press is paired with its key-up, so no
                // key is left held down. The Windows keys are not tapped: a tap opens the Start
                // menu over the window being raised.
                keybd_event(VK_MENU, 0, 0, UIntPtr.Zero);
                keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            }
            catch
            {
            }
            // Restore first so a minimized window becomes visible, then raise it in z-order and
            // ask for focus; the results of these calls are not checked.
            ShowWindow(hWnd, SW_RESTORE);
            BringWindowToTop(hWnd);
            SetForegroundWindow(hWnd);
            // Setting topmost and then clearing it lifts the window above every non-topmost window
            // once, without leaving it pinned on top afterwards.
            SetWindowPosTopmost(hWnd, true);
            SetWindowPosTopmost(hWnd, false);
        }

        /// <summary>
        /// Returns the full image path of the process, or an empty string when it cannot be opened
        /// or queried. Limited query access is tried first since it is granted for more processes;
        /// the broader query-plus-read rights are a second attempt.
        /// </summary>
        public static string GetProcessPath(uint pid)
        {
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
            {
                h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
            }
            if (h == IntPtr.Zero)
            {
                return string.Empty;
            }
            try
            {
                // size is the buffer length in characters on input and is overwritten with the
                // length written on success; a path longer than the buffer makes the call fail and
                // yields an empty string.
                uint size = 1024u;
                StringBuilder sb = new StringBuilder(1024);
                if (QueryFullProcessImageNameW(h, 0, sb, ref size))
                {
                    return sb.ToString();
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
            finally
            {
                // Runs on every path once a handle is open, the early returns included, so the
                // process handle is always closed.
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Returns the owning process's file name without extension, lowercased, so a path ending
        /// in "\Chrome.exe" gives "chrome", the same form as the AppNames keys; any failed step
        /// gives an empty string.
        /// </summary>
        public static string GetForegroundProcessName()
        {
            IntPtr hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
            {
                return string.Empty;
            }
            uint fgPid;
            GetWindowThreadProcessId(hwnd, out fgPid);
            if (fgPid == 0)
            {
                return string.Empty;
            }
            string path = GetProcessPath(fgPid);
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            return System.IO.Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        }

        /// <summary>
        /// The first attempt asks user32 for a process-wide awareness context; if that returns
        /// false or the entry point is missing on older Windows, it falls back to shcore's
        /// SetProcessDpiAwareness. Every failure is swallowed, leaving the process at its default
        /// awareness.
        /// </summary>
        public static void DpiAwareness()
        {
            if (_dpiSet)
            {
                return;
            }
            _dpiSet = true;
            try
            {
                IntPtr ctx = new IntPtr(-4);
                if (SetProcessDpiAwarenessContext(ctx))
                {
                    return;
                }
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch
            {
            }
            try
            {
                SetProcessDpiAwareness(2);
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch (DllNotFoundException)
            {
            }
            catch
            {
            }
        }

        /// <summary>
        /// Set on the first call before either attempt, whether or not they succeed, so a failed
        /// attempt is not retried by later calls.
        /// </summary>
        private static bool _dpiSet;
    }
}
