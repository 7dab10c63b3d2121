using System.Globalization;
using System.Runtime.InteropServices;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Low-level hooks, WinEvents and synthetic input. Every event this process injects carries
/// SyntheticMarker in its extra info, so the hooks can tell their own input from the user's.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// "GALD" in ASCII, the dwExtraInfo of every injected key and mouse event.
    /// </summary>
    internal const nint SyntheticMarker = 0x47414C44;

    internal const int WhKeyboardLl = 13;
    internal const int WhMouseLl = 14;

    internal const int WmKeydown = 0x0100;
    internal const int WmKeyup = 0x0101;
    internal const int WmSyskeydown = 0x0104;
    internal const int WmSyskeyup = 0x0105;
    internal const int WmLbuttondown = 0x0201;
    internal const int WmRbuttondown = 0x0204;
    internal const int WmMbuttondown = 0x0207;
    internal const int WmMousewheel = 0x020A;

    internal const uint WineventOutOfContext = 0x0000;
    internal const uint WineventSkipOwnProcess = 0x0002;

    private const uint InputKeyboard = 1;
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const ushort VkBack = 0x08;
    private const ushort VkDelete = 0x2E;
    private const ushort VkControlKey = 0x11;
    private const ushort VkV = 0x56;

    internal delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    internal delegate void WinEventProc(
        IntPtr hook, uint eventType, IntPtr window, int objectId, int childId, uint eventThread, uint eventTime);

    /// <summary>
    /// KBDLLHOOKSTRUCT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KeyboardHookData
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    /// <summary>
    /// MSLLHOOKSTRUCT. The high word of MouseData is the signed wheel delta.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MouseHookData
    {
        public Point Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    /// <summary>
    /// The union is as large as its largest member, MOUSEINPUT, so Marshal.SizeOf gives the size
    /// SendInput expects.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr SetWindowsHookEx(int hookId, HookProc callback, IntPtr module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    internal static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll")]
    internal static extern IntPtr SetWinEventHook(
        uint eventMin, uint eventMax, IntPtr module, WinEventProc callback, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr GetModuleHandle(string? moduleName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    /// <summary>
    /// Deletes the text on each side of the caret, then types the replacement as Unicode key events,
    /// one per UTF-16 unit, all in one SendInput batch. True only when every event was accepted.
    /// </summary>
    internal static bool SendReplacementUnicode(string beforeCaret, string afterCaret, string replacement)
    {
        var inputs = new List<Input>();
        AddDeletions(inputs, beforeCaret, afterCaret);
        foreach (var unit in replacement)
        {
            inputs.Add(KeyInput(0, unit, KeyEventUnicode));
            inputs.Add(KeyInput(0, unit, KeyEventUnicode | KeyEventKeyUp));
        }
        return Send(inputs);
    }

    /// <summary>
    /// Deletes the text on each side of the caret, then sends Ctrl+V, all in one SendInput batch.
    /// True only when every event was accepted.
    /// </summary>
    internal static bool SendReplacementPaste(string beforeCaret, string afterCaret)
    {
        var inputs = new List<Input>();
        AddDeletions(inputs, beforeCaret, afterCaret);
        inputs.Add(KeyInput(VkControlKey, 0, 0));
        inputs.Add(KeyInput(VkV, 0, 0));
        inputs.Add(KeyInput(VkV, 0, KeyEventKeyUp));
        inputs.Add(KeyInput(VkControlKey, 0, KeyEventKeyUp));
        return Send(inputs);
    }

    /// <summary>
    /// Backspace removes one Unicode scalar value before the caret, so a surrogate pair takes one
    /// press and a decomposed "e" with its accent takes two. Delete removes a whole text element
    /// after the caret, so that decomposed "e" takes one press.
    /// </summary>
    internal static (int Backspaces, int Deletes) ReplacementDeletions(string beforeCaret, string afterCaret) =>
        (beforeCaret.EnumerateRunes().Count(), new StringInfo(afterCaret).LengthInTextElements);

    private static void AddDeletions(List<Input> inputs, string beforeCaret, string afterCaret)
    {
        var (backspaces, deletes) = ReplacementDeletions(beforeCaret, afterCaret);
        for (var i = 0; i < backspaces; i++)
        {
            inputs.Add(KeyInput(VkBack, 0, 0));
            inputs.Add(KeyInput(VkBack, 0, KeyEventKeyUp));
        }
        for (var i = 0; i < deletes; i++)
        {
            inputs.Add(KeyInput(VkDelete, 0, KeyEventExtendedKey));
            inputs.Add(KeyInput(VkDelete, 0, KeyEventExtendedKey | KeyEventKeyUp));
        }
    }

    private static Input KeyInput(ushort virtualKey, ushort scan, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion
        {
            Keyboard = new KeyboardInput
            {
                VirtualKey = virtualKey,
                Scan = scan,
                Flags = flags,
                ExtraInfo = SyntheticMarker
            }
        }
    };

    private static bool Send(List<Input> inputs)
    {
        if (inputs.Count == 0) return true;
        var batch = inputs.ToArray();
        return SendInput((uint)batch.Length, batch, Marshal.SizeOf<Input>()) == batch.Length;
    }
}
