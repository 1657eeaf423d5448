/*
 * Flashes a form's caption and taskbar button a given number of times by filling a FLASHWINFO
 * record and passing it by reference to user32 FlashWindowEx, returning that call's result.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Brinoren
{
    /// <summary>
    /// Flashes a window's caption and taskbar button through user32 FlashWindowEx.
    /// </summary>
    public static class FlashWindow
    {
        private const uint FLASHW_ALL = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        public static bool Flash(Form form, uint count)
        {
            var info = new FLASHWINFO();
            // FlashWindowEx needs cbSize set to the record's marshalled size.
            info.cbSize = (uint)Marshal.SizeOf(info);
            info.hwnd = form.Handle;
            // FLASHW_ALL flashes both the caption and the taskbar button.
            info.dwFlags = FLASHW_ALL;
            info.uCount = count;
            return FlashWindowEx(ref info);
        }
    }
}
