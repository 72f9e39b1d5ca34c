using System.Runtime.InteropServices;
using Keys = System.Windows.Forms.Keys;

namespace Rentaro.Desktop;

/// <summary>
/// The global mute shortcut of one window. A key combination is a system hotkey (WM_HOTKEY); a
/// mouse button is watched by a low-level mouse hook that posts ButtonMessage to the window. The
/// click still reaches what it landed on, so IsLocalToggleClick tells the window when that target
/// toggles the microphone itself.
/// </summary>
public static class MicrophoneShortcut
{
    private const int HotkeyId = 0x5244, WM_HOTKEY = 0x0312, ButtonMessage = 0x8000 + WM_HOTKEY, WH_MOUSE_LL = 14;
    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);
    private static readonly HookProc HookCallback = MouseHook;
    private static IntPtr hook, target;
    private static Keys button;

    public static bool IsMouseButton(Keys key) =>
        (key & Keys.KeyCode) is Keys.LButton or Keys.RButton or Keys.MButton or Keys.XButton1 or Keys.XButton2;

    /// <summary>
    /// Keys that are typed or clicked all the time (letters, digits, space, the left and right
    /// buttons) need a modifier; function keys and the other mouse buttons may stand alone.
    /// </summary>
    public static bool Valid(Keys combination)
    {
        var key = combination & Keys.KeyCode;
        return PushToTalk.Valid(combination) && ((combination & Keys.Modifiers) != 0 ||
            key is >= Keys.F1 and <= Keys.F24 or Keys.MButton or Keys.XButton1 or Keys.XButton2);
    }

    public static string Describe(Keys combination, Func<string, string> translate)
    {
        var key = combination & Keys.KeyCode;
        if (key == Keys.None) return translate("Не назначено");
        var parts = new List<string>();
        if (combination.HasFlag(Keys.Control)) parts.Add("Ctrl");
        if (combination.HasFlag(Keys.Shift)) parts.Add("Shift");
        if (combination.HasFlag(Keys.Alt)) parts.Add("Alt");
        parts.Add(key switch
        {
            Keys.LButton => translate("Левая кнопка мыши"),
            Keys.RButton => translate("Правая кнопка мыши"),
            Keys.MButton => translate("Средняя кнопка мыши"),
            Keys.XButton1 => translate("Боковая кнопка мыши 1"),
            Keys.XButton2 => translate("Боковая кнопка мыши 2"),
            Keys.Space => translate("Пробел"),
            Keys.CapsLock => "Caps Lock",
            >= Keys.D0 and <= Keys.D9 => ((char)key).ToString(),
            _ => key.ToString(),
        });
        return string.Join("+", parts);
    }

    /// <summary>No shortcut (Keys.None) registers as a success.</summary>
    public static bool Register(IntPtr window, Keys combination)
    {
        var key = combination & Keys.KeyCode;
        if (key == Keys.None) return true;
        if (!IsMouseButton(key))
            return RegisterHotKey(window, HotkeyId, (combination.HasFlag(Keys.Alt) ? 1u : 0) | (combination.HasFlag(Keys.Control) ? 2u : 0) |
                (combination.HasFlag(Keys.Shift) ? 4u : 0) | 0x4000 /* MOD_NOREPEAT */, (uint)key);
        if (hook != IntPtr.Zero) return false;
        target = window;
        button = combination;
        hook = SetWindowsHookEx(WH_MOUSE_LL, HookCallback, GetModuleHandle(null), 0);
        return hook != IntPtr.Zero;
    }

    public static void Unregister(IntPtr window)
    {
        UnregisterHotKey(window, HotkeyId);
        if (hook == IntPtr.Zero || target != window) return;
        UnhookWindowsHookEx(hook);
        hook = IntPtr.Zero;
    }

    public static bool Matches(IntPtr window, int message, IntPtr wParam, IntPtr lParam) =>
        message == WM_HOTKEY && wParam == HotkeyId || message == ButtonMessage && window == target && hook != IntPtr.Zero;

    /// <summary>
    /// True when the cursor is on the open tray menu, or on one of the window's own microphone
    /// buttons (hitsButton is given screen coordinates), since those toggle the microphone
    /// themselves.
    /// </summary>
    public static bool IsLocalToggleClick(IntPtr window, System.Windows.Forms.ContextMenuStrip? menu, Func<System.Drawing.Point, bool> hitsButton)
    {
        var point = System.Windows.Forms.Cursor.Position;
        if (menu is { Visible: true } && menu.Bounds.Contains(point)) return true;
        return GetAncestor(WindowFromPoint(point), 2 /* GA_ROOT */) == window && hitsButton(point);
    }

    private static IntPtr MouseHook(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            // For the side buttons the high word of MSLLHOOKSTRUCT.mouseData names the button.
            var pressed = (int)message switch
            {
                0x0201 => Keys.LButton,
                0x0204 => Keys.RButton,
                0x0207 => Keys.MButton,
                0x020B => (Marshal.ReadInt32(data, 8) >> 16) == 1 ? Keys.XButton1 : Keys.XButton2,
                _ => Keys.None,
            };
            var held = (Down(Keys.ControlKey) ? Keys.Control : 0) | (Down(Keys.ShiftKey) ? Keys.Shift : 0) | (Down(Keys.Menu) ? Keys.Alt : 0);
            if (pressed != Keys.None && (pressed | held) == button) PostMessage(target, ButtonMessage, IntPtr.Zero, IntPtr.Zero);
        }
        return CallNextHookEx(hook, code, message, data);
    }

    private static bool Down(Keys key) => (GetAsyncKeyState((int)key) & 0x8000) != 0;

    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);
    [DllImport("user32.dll", SetLastError = true)] private static extern IntPtr SetWindowsHookEx(int kind, HookProc proc, IntPtr module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(System.Drawing.Point point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
}
