/*
 * Declares P/Invoke signatures for user32, kernel32, shell32 and advapi32. They cover clipboard
 * access and listening, global memory locking for clipboard data, window and focus queries,
 * placement by monitor and DPI, hotkeys and synthetic key input, and checks on the input desktop
 * and the process token. The structs copy native layouts in field order, so the marshaller can
 * pass them by reference. Callers set each struct's Size field to its byte size before the calls
 * that read it.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LorlaVel.Desktop.Interop;

// The Win32 calls the program makes, with the native types they take.
internal static class WindowsInterop
{
    /// <summary>
    /// MONITOR_DEFAULTTONEAREST for MonitorFromWindow: a window on no monitor maps to the closest
    /// one.
    /// </summary>
    internal const uint DefaultToNearest = 2;
    /// <summary>
    /// GW_OWNER for GetWindow: returns the owner window, or zero when there is none.
    /// </summary>
    internal const uint GetWindowOwner = 4;

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeRect
    {
        /// <summary>
        /// Edges in pixels. Right and Bottom lie just past the rectangle, so width is Right - Left.
        /// </summary>
        internal int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativePoint
    {
        internal int X, Y;
    }

#pragma warning disable CS0169, CS0649 // Native fields that only fix the layout.
    [StructLayout(LayoutKind.Sequential)]
    internal struct GuiThreadInfo
    {
        /// <summary>
        /// cbSize: must hold the struct's size before GetGUIThreadInfo is called.
        /// </summary>
        internal int Size;
        private uint flags;
        /// <summary>
        /// Never read; these fields only keep Caret and CaretBounds at their native offsets.
        /// </summary>
        private nint active, focus, capture, menuOwner, moveSize;
        /// <summary>
        /// The window owning the caret, or zero when the thread shows none. CaretBounds is in that
        /// window's client coordinates, which ClientToScreen converts.
        /// </summary>
        internal nint Caret;
        internal NativeRect CaretBounds;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MonitorInfo
    {
        internal int Size;
        /// <summary>
        /// The whole monitor in virtual-screen pixels. The work area after it stays private.
        /// </summary>
        internal NativeRect Monitor;
        private NativeRect work;
        private uint flags;
    }

    // INPUT: a type, then a union whose largest member (MOUSEINPUT) is eight bytes longer than KEYBDINPUT.
    [StructLayout(LayoutKind.Sequential)]
    internal struct Input
    {
        internal uint Type;
        /// <summary>
        /// SendInput's size argument must equal the native INPUT size. Declaring only this padded
        /// member keeps Marshal.SizeOf&lt;Input&gt;() at that size.
        /// </summary>
        private KeyboardInput keyboard;
        internal ushort Key { readonly get => keyboard.Key; set => keyboard.Key = value; }
        internal uint Flags { readonly get => keyboard.Flags; set => keyboard.Flags = value; }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardInput
        {
            internal ushort Key;
            private ushort scan;
            internal uint Flags;
            private uint time;
            private nint extraInfo;
            /// <summary>
            /// On 64-bit: Type 4 bytes plus 4 padding, then 24 bytes of keyboard data and these 8,
            /// giving 40. On 32-bit: 4 + 16 + 8 gives 28.
            /// </summary>
            private uint mouseTail, mouseTailEnd;
        }
    }
#pragma warning restore CS0169, CS0649

    /// <summary>
    /// SWP_ values for SetWindowPos: keep the z-order, don't activate, and discard the old client
    /// contents rather than copy them.
    /// </summary>
    [Flags]
    internal enum WindowPositionFlags : uint
    {
        NoZOrder = 0x0004,
        NoActivate = 0x0010,
        NoCopyBits = 0x0100
    }

    internal enum UserNotificationState
    {
        AcceptsNotifications = 5
    }

    /// <summary>
    /// Each successful OpenClipboard needs a CloseClipboard, since only one window can hold the
    /// clipboard open.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool OpenClipboard(nint owner);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool EmptyClipboard();
    [DllImport("user32.dll")]
    internal static extern bool IsClipboardFormatAvailable(uint format);
    /// <summary>
    /// The handle belongs to the clipboard. Read it under GlobalLock and never free it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint GetClipboardData(uint format);
    [DllImport("user32.dll")]
    internal static extern nint GetClipboardOwner();
    /// <summary>
    /// Changes whenever the clipboard contents change, so two equal readings mean nothing was
    /// copied between them.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint RegisterClipboardFormat(string name);
    /// <summary>
    /// Makes the window receive WM_CLIPBOARDUPDATE. Pair it with RemoveClipboardFormatListener.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool AddClipboardFormatListener(nint window);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RemoveClipboardFormatListener(nint window);

    /// <summary>
    /// The allocation size, which can exceed the data written into it.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nuint GlobalSize(nint memory);
    /// <summary>
    /// The pointer stays valid until the matching GlobalUnlock.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern nint GlobalLock(nint memory);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GlobalUnlock(nint memory);

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    internal static extern bool SetForegroundWindow(nint window);
    [DllImport("user32.dll")]
    internal static extern bool IsWindow(nint window);
    /// <summary>
    /// Writes at most length characters, terminator included, and returns the count copied, or zero
    /// on failure.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    internal static extern int GetClassName(nint window, StringBuilder name, int length);
    [DllImport("user32.dll")]
    internal static extern nint GetWindow(nint window, uint command);
    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetWindowRect(nint window, out NativeRect rect);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetGUIThreadInfo(uint threadId, ref GuiThreadInfo info);
    [DllImport("user32.dll")]
    internal static extern bool ClientToScreen(nint window, ref NativePoint point);
    /// <summary>
    /// 96 means 100% scaling, so 144 means a scale of 1.5.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(nint window);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, WindowPositionFlags flags);
    [DllImport("user32.dll")]
    internal static extern nint MonitorFromWindow(nint window, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    internal static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);
    /// <summary>
    /// Returns an HRESULT. state is meaningful only when it is zero.
    /// </summary>
    [DllImport("shell32.dll")]
    internal static extern int SHQueryUserNotificationState(out UserNotificationState state);

    /// <summary>
    /// Fails when the combination is already registered. On success the window gets WM_HOTKEY
    /// carrying id.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool UnregisterHotKey(nint window, int id);
    /// <summary>
    /// A negative result (high bit set) means the key is down now.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern short GetAsyncKeyState(int key);
    /// <summary>
    /// Returns how many inputs were inserted. Fewer than count means some were blocked.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// Returns zero on failure. A non-zero handle must go to CloseDesktop.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool GetUserObjectInformation(nint handle, int index, StringBuilder information, int length, out int needed);
    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool CloseDesktop(nint desktop);
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool OpenProcessToken(nint process, uint access, out nint token);
    /// <summary>
    /// The int out parameter limits this to token classes whose data is one 32-bit value.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool GetTokenInformation(nint token, int informationClass, out int information, int length, out int returned);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);
}
