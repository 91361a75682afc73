/*
 * Puts an icon for a WPF window into the Windows notification area through Shell_NotifyIcon and
 * reports a left double-click on it as an event. The constructor gets the window's HWND and hooks
 * its message loop. Show adds the icon on its first successful call and modifies it after that,
 * each time setting the tooltip and balloon text. Hide deletes the icon, and Dispose hides it and
 * unhooks. The shell names the icon by the HWND and id pair and posts its mouse events to that
 * window as CallbackMessage, which WndProc filters.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace KiwoomAutoTraderUI
{
    /// <summary>
    /// The window's icon in the Win32 notification area (Shell_NotifyIcon), identified by the
    /// owner's HWND and the given id. A left double-click on the icon raises DoubleClick.
    /// </summary>
    public sealed class TrayIconHelper : IDisposable
    {
        private const int NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2;
        private const int NIF_MESSAGE = 0x01, NIF_ICON = 0x02, NIF_TIP = 0x04, NIF_INFO = 0x10;
        private const int NIIF_INFO = 0x01;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int CallbackMessage = 0x8000 + 1; // WM_APP + 1
        private static readonly IntPtr IDI_APPLICATION = new IntPtr(32512);

        /// <summary>
        /// Sequential Unicode layout of the shell's icon record. cbSize is set from Marshal.SizeOf
        /// of this whole struct, and it tells the shell which fields to read. The ByValTStr sizes
        /// make the tooltip, balloon text and title fixed buffers of 128, 256 and 64 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public int dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

        [DllImport("user32.dll")]
        private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr iconName);

        private readonly IntPtr _hwnd;
        private readonly int _id;
        private readonly HwndSource? _source;
        private bool _isShown;

        public event Action? DoubleClick;

        public TrayIconHelper(Window owner, int id)
        {
            // EnsureHandle creates the HWND even if the window has not been shown yet, so the icon
            // can be added before the window appears.
            _hwnd = new WindowInteropHelper(owner).EnsureHandle();
            _id = id;
            _source = HwndSource.FromHwnd(_hwnd);
            // If no HwndSource is found, no hook is added and DoubleClick is never raised.
            _source?.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // No icon version is set, so the shell passes the icon id in wParam and the mouse
            // message in lParam. Other mouse messages, and other icons' ids, pass through
            // unhandled.
            if (msg == CallbackMessage && wParam.ToInt32() == _id && lParam.ToInt32() == WM_LBUTTONDBLCLK)
            {
                DoubleClick?.Invoke();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private NOTIFYICONDATA NewData() => new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _hwnd,
            uID = _id,
            szTip = "",
            szInfo = "",
            szInfoTitle = ""
        };

        public void Show(string tooltip, string balloonTitle, string balloonText)
        {
            var data = NewData();
            data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP | NIF_INFO;
            data.uCallbackMessage = CallbackMessage;
            data.hIcon = LoadIcon(IntPtr.Zero, IDI_APPLICATION);
            data.szTip = tooltip;
            data.szInfoTitle = balloonTitle;
            data.szInfo = balloonText;
            data.dwInfoFlags = NIIF_INFO;
            // A failed add leaves _isShown false, so the next Show tries the add again. A failed
            // modify keeps it true.
            _isShown = Shell_NotifyIcon(_isShown ? NIM_MODIFY : NIM_ADD, ref data) || _isShown;
        }

        public void Hide()
        {
            if (!_isShown) return;
            // To delete the icon, the shell needs only the HWND and id in the record.
            var data = NewData();
            Shell_NotifyIcon(NIM_DELETE, ref data);
            _isShown = false;
        }

        public void Dispose()
        {
            Hide();
            _source?.RemoveHook(WndProc);
        }
    }
}
