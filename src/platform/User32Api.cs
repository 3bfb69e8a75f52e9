/*
 * Finds the current process's top-level window through Win32 calls and caches it by process ID.
 * GetCurrentWindowHandle returns the cached handle while IsWindow still accepts it. Otherwise
 * EnumWindows calls EnumWindowsProc for each top-level window until one owned by this process is
 * stored, and IntPtr.Zero is returned when none is found.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DalriNo.platform
{
    public static class User32Api
    {
        #region api

        private delegate bool WndEnumProc(IntPtr hwnd, uint lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EnumWindows(WndEnumProc lpEnumFunc, uint lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetParent(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("kernel32.dll")]
        private static extern void SetLastError(uint dwErrCode);

        #endregion

        private static readonly Hashtable ProcessWnd = new Hashtable();

        public static IntPtr GetCurrentWindowHandle()
        {
            IntPtr hwnd = IntPtr.Zero;
            uint pid = (uint)Process.GetCurrentProcess().Id;

            object obj = ProcessWnd[pid];

            if (obj != null)
            {
                hwnd = (IntPtr)obj;
                if (hwnd != IntPtr.Zero && IsWindow(hwnd))
                {
                    return hwnd;
                }
                hwnd = IntPtr.Zero;
            }

            // EnumWindows returns false both on failure and when the callback stops it. The
            // callback sets the last error to 0, so a zero code marks a found window; the code can
            // be read because EnumWindows is declared with SetLastError.
            if (!EnumWindows(EnumWindowsProc, pid))
            {
                if (Marshal.GetLastWin32Error() == 0)
                {
                    obj = ProcessWnd[pid];

                    if (obj != null)
                    {
                        hwnd = (IntPtr)obj;
                    }
                }
            }
            return hwnd;
        }

        private static bool EnumWindowsProc(IntPtr hwnd, uint lParam)
        {
            uint pid = 0;

            // Windows without a parent count as top-level. The first one whose process ID equals
            // lParam is cached, and returning false stops the enumeration.
            if (GetParent(hwnd) == IntPtr.Zero)
            {
                GetWindowThreadProcessId(hwnd, ref pid);
                if (pid == lParam)
                {
                    ProcessWnd[pid] = hwnd;
                    SetLastError(0);
                    return false;
                }
            }

            return true;
        }
    }
}
