using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ObviTia
{
    /// <summary>
    /// One key going down or up anywhere on the desktop, with the modifiers held at that moment.
    /// </summary>
    sealed class GlobalKeyboardEventArgs
    {
        public Keys KeyCode { get; private set; }
        public Keys Modifiers { get; private set; }
        public bool IsKeyDown { get; private set; }

        public GlobalKeyboardEventArgs(Keys keyCode, Keys modifiers, bool isKeyDown)
        {
            KeyCode = keyCode;
            Modifiers = modifiers;
            IsKeyDown = isKeyDown;
        }
    }

    /// <summary>
    /// A low-level keyboard hook set for the life of the instance. Every key is passed on to the
    /// next hook, so the game and other programs still see it.
    /// </summary>
    sealed class GlobalKeyboardHook : IDisposable
    {
        private const int WH_KEYBOARD_LL = 13;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyboardHookData
        {
            public uint VirtualKeyCode;
            public uint ScanCode;
            public uint Flags;
            public uint Time;
            public UIntPtr ExtraInfo;
        }

        private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr message, IntPtr data);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int hookId, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKey);

        /// <summary>
        /// Kept in a field so the delegate handed to native code lives as long as the hook.
        /// </summary>
        private readonly LowLevelKeyboardProc m_Callback;
        private IntPtr m_Hook;

        public event Action<GlobalKeyboardEventArgs> KeyChanged;

        public GlobalKeyboardHook()
        {
            m_Callback = HookCallback;
            m_Hook = SetWindowsHookEx(WH_KEYBOARD_LL, m_Callback, IntPtr.Zero, 0);
            if (m_Hook == IntPtr.Zero)
                throw new InvalidOperationException("Could not set the keyboard hook (error " + Marshal.GetLastWin32Error() + ").");
        }

        private IntPtr HookCallback(int code, IntPtr message, IntPtr data)
        {
            if (code >= 0)
            {
                int kind = message.ToInt32();
                bool isDown = kind == WM_KEYDOWN || kind == WM_SYSKEYDOWN;
                if (isDown || kind == WM_KEYUP || kind == WM_SYSKEYUP)
                {
                    KeyboardHookData hookData = (KeyboardHookData)Marshal.PtrToStructure(data, typeof(KeyboardHookData));
                    Action<GlobalKeyboardEventArgs> handler = KeyChanged;
                    if (handler != null)
                    {
                        try
                        {
                            handler(new GlobalKeyboardEventArgs((Keys)hookData.VirtualKeyCode, GetHeldModifiers(), isDown));
                        }
                        catch
                        {
                            // An error in a handler must not stop keys from reaching other programs.
                        }
                    }
                }
            }

            return CallNextHookEx(m_Hook, code, message, data);
        }

        private static Keys GetHeldModifiers()
        {
            Keys modifiers = Keys.None;
            if (IsHeld(Keys.ControlKey))
                modifiers |= Keys.Control;
            if (IsHeld(Keys.Menu))
                modifiers |= Keys.Alt;
            if (IsHeld(Keys.ShiftKey))
                modifiers |= Keys.Shift;
            return modifiers;
        }

        private static bool IsHeld(Keys key)
        {
            return (GetAsyncKeyState((int)key) & 0x8000) != 0;
        }

        public void Dispose()
        {
            if (m_Hook == IntPtr.Zero)
                return;
            UnhookWindowsHookEx(m_Hook);
            m_Hook = IntPtr.Zero;
        }
    }
}
