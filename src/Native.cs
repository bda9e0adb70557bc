using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// The Windows calls of the program; under Mono, stubs/winapi.c stands in for user32.dll and kernel32.dll.
/// </summary>
internal static class Native
{
    /// <summary>
    /// INPUT_MOUSE, INPUT_KEYBOARD and KEYEVENTF_KEYUP of the Windows INPUT structure.
    /// </summary>
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint KeyUp = 0x0002;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Point
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Windows' INPUT: the type, then the mouse or keyboard data in one union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Input
    {
        public uint Type;
        public InputData Data;
    }

    /// <summary>
    /// Both members start at offset 0, so the union takes the size of the larger MouseInput and
    /// Marshal.SizeOf(Input) matches the size SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct InputData
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MouseInput
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyboardInput
    {
        public ushort Key;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll")]
    internal static extern bool SetProcessDPIAware();

    [DllImport("user32.dll")]
    internal static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    internal static extern bool UnregisterHotKey(IntPtr window, int id);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    [DllImport("user32.dll")]
    internal static extern bool GetCursorPos(out Point point);

    [DllImport("user32.dll")]
    internal static extern IntPtr WindowFromPoint(Point point);

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentProcessId();

    [DllImport("kernel32.dll")]
    private static extern SafeWaitHandle CreateWaitableTimer(IntPtr attributes, bool manualReset, string name);

    [DllImport("kernel32.dll")]
    internal static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period, IntPtr completion, IntPtr argument, bool resume);

    /// <summary>
    /// A new auto-reset waitable timer, invalid if it could not be created.
    /// </summary>
    internal static SafeWaitHandle OpenTimer()
    {
        // false makes the timer auto-reset, so one wait consumes each signal; null leaves it
        // unnamed.
        return CreateWaitableTimer(IntPtr.Zero, false, null);
    }

    /// <summary>
    /// The Alt, Control and Shift bits of the value as MOD_ALT (1), MOD_CONTROL (2) and MOD_SHIFT (4).
    /// </summary>
    internal static uint HotkeyFlags(Keys keys)
    {
        uint flags = 0;
        if ((keys & Keys.Alt) != 0) flags |= 1;
        if ((keys & Keys.Control) != 0) flags |= 2;
        if ((keys & Keys.Shift) != 0) flags |= 4;
        return flags;
    }

    internal static Input[] KeyboardPair(Keys key)
    {
        // Keys.None gives an empty array, which SendPairs reports as sent.
        if (key == Keys.None)
        {
            return new Input[0];
        }
        Input press = new Input { Type = InputKeyboard };
        // The cast keeps the low 16 bits, so the Shift, Control and Alt bits of the value are
        // dropped.
        press.Data.Keyboard.Key = (ushort)key;
        // Input is a struct, so this copies the press, and only the copy gets the key-up flag.
        Input release = press;
        release.Data.Keyboard.Flags = KeyUp;
        return new Input[] { press, release };
    }

    /// <summary>
    /// The press and release flags of the left, right or middle button.
    /// </summary>
    internal static Input[] MousePair(Keys button)
    {
        uint down;
        switch (button)
        {
            case Keys.LButton: down = 0x0002; break;
            case Keys.RButton: down = 0x0008; break;
            case Keys.MButton: down = 0x0020; break;
            default: return new Input[0];
        }
        Input press = new Input { Type = InputMouse };
        // No move flag is set, so X and Y are ignored and the click lands where the pointer is.
        press.Data.Mouse.Flags = down;
        Input release = press;
        // Each up flag is the bit after its down flag: 0x0002 -> 0x0004, 0x0008 -> 0x0010, 0x0020
        // -> 0x0040.
        release.Data.Mouse.Flags = down << 1;
        return new Input[] { press, release };
    }

    internal static bool SendPairs(Input[] inputs)
    {
        // SendInput returns how many inputs it inserted, so fewer means part was blocked; an empty
        // array gives 0 == 0 and counts as success.
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input))) == inputs.Length;
    }

    internal static bool IsDown(Keys key)
    {
        // Only the high bit, meaning held at this moment, counts; the low bit about earlier
        // presses is ignored.
        return (GetAsyncKeyState((int)key) & 0x8000) != 0;
    }

    internal static bool ModifiersHeld(Keys modifiers)
    {
        // Only the requested modifiers are checked: extra ones held as well don't make this false,
        // and Keys.None is always true.
        return ((modifiers & Keys.Control) == 0 || IsDown(Keys.ControlKey))
            && ((modifiers & Keys.Alt) == 0 || IsDown(Keys.Menu))
            && ((modifiers & Keys.Shift) == 0 || IsDown(Keys.ShiftKey));
    }
}
