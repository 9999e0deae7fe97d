/*
 * Registers Ctrl+Alt+A as a system-wide hotkey for a window's handle and runs a callback when
 * Windows sends WM_HOTKEY for it. The constructor hooks the window's message procedure through
 * HwndSource and then calls RegisterHotKey. The window must already have a handle, otherwise
 * nothing is registered and Registered stays false. Dispose unregisters the hotkey and removes the
 * hook, but only after a successful registration.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace VeldaRex.Host
{
    /// <summary>
    /// 全局快捷键管理器（RegisterHotKey + WndProc Hook）
    /// </summary>
    public class GlobalHotkey : IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// The same id is passed to RegisterHotKey and UnregisterHotKey and checked in WndProc, so
        /// messages for other hotkeys are ignored.
        /// </summary>
        private const int HOTKEY_ID = 0xB001;

        private const uint MOD_ALT = 0x1;
        private const uint MOD_CONTROL = 0x2;
        /// <summary>
        /// MOD_NOREPEAT stops repeated WM_HOTKEY messages while the keys are held down.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;

        /// <summary>
        /// A 键虚拟键码
        /// </summary>
        public const uint KeyCode = 0x41;

        /// <summary>
        /// Ctrl+Alt+A 的显示文本
        /// </summary>
        public const string ShortcutText = "Ctrl+Alt+A";

        private const uint Modifiers = MOD_CONTROL | MOD_ALT | MOD_NOREPEAT;

        private readonly nint _hwnd;
        private readonly HwndSource? _source;
        private readonly Action _callback;
        private bool _registered;

        /// <summary>
        /// 是否注册成功
        /// </summary>
        public bool Registered => _registered;

        /// <summary>
        /// 创建全局快捷键管理器
        /// </summary>
        /// <param name="window">用于获取 HwndSource 的窗口</param>
        /// <param name="callback">快捷键触发时回调（已在 UI 线程）</param>
        public GlobalHotkey(Window window, Action callback)
        {
            _callback = callback;
            // Zero until the window's native handle exists.
            _hwnd = new WindowInteropHelper(window).Handle;
            if (_hwnd == IntPtr.Zero)
            {
                return;
            }

            _source = HwndSource.FromHwnd(_hwnd);
            if (_source == null)
            {
                return;
            }

            _source.AddHook(WndProc);
            // The hook is added before registering so no message is missed, and removed if
            // registration fails, for example when the combination is already registered
            // elsewhere.
            _registered = RegisterHotKey(_hwnd, HOTKEY_ID, Modifiers, KeyCode);

            if (!_registered)
            {
                _source.RemoveHook(WndProc);
            }
        }

        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // For WM_HOTKEY, wParam carries the registered hotkey id.
            if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
            {
                try
                {
                    // Exceptions from the callback are caught so they never leave the window
                    // procedure.
                    _callback?.Invoke();
                }
                catch (Exception)
                {
                }

                handled = true;
            }

            // handled tells WPF not to pass the message on; the return value is zero either way.
            return IntPtr.Zero;
        }

        /// <summary>
        /// 释放快捷键与消息钩子
        /// </summary>
        public void Dispose()
        {
            // Clearing _registered first makes repeat calls return here.
            if (!_registered)
            {
                return;
            }

            _registered = false;

            try
            {
                UnregisterHotKey(_hwnd, HOTKEY_ID);
            }
            catch (Exception)
            {
            }

            _source?.RemoveHook(WndProc);
        }

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(nint hWnd, int id);
    }
}
