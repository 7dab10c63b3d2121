using System.Runtime.InteropServices;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// The Windows clipboard as the private publishing path uses it: every write goes through
/// PrivateClipboardPublisher over a Win32PrivateClipboardTransaction.
/// </summary>
internal static partial class NativeMethods
{
    internal const uint CfUnicodeText = 13;
    internal const uint GmemMoveable = 0x0002;
    internal static readonly IntPtr HwndMessage = new(-3);

    [StructLayout(LayoutKind.Sequential)]
    internal struct Msg
    {
        public IntPtr Window;
        public uint Message;
        public IntPtr WParam;
        public IntPtr LParam;
        public uint Time;
        public Point Point;
        public uint Private;
    }

    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern int CountClipboardFormats();

    [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint RegisterClipboardFormat(string name);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern IntPtr SetClipboardData(uint format, IntPtr memory);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetClipboardOwner();

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr GlobalFree(IntPtr memory);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CreateWindowEx(
        uint extendedStyle, string className, string windowName, uint style, int x, int y, int width, int height,
        IntPtr parent, IntPtr menu, IntPtr instance, IntPtr parameter);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    internal static extern int GetMessage(out Msg message, IntPtr window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool TranslateMessage(ref Msg message);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    internal static extern IntPtr DispatchMessage(ref Msg message);

    internal static PrivateClipboardPublication PublishPrivateClipboardText(string exactText, uint stableSequence) =>
        PrivateClipboardPublisher.Publish(new Win32PrivateClipboardTransaction(), exactText, stableSequence);

    /// <summary>
    /// For a clipboard whose sequence number reads zero: true only when the open clipboard holds no
    /// format and the sequence is still zero after closing, so zero is a snapshot of an empty
    /// clipboard that PrivateClipboardPublisher may overwrite.
    /// </summary>
    internal static bool TrySnapshotEmptyClipboard(out uint sequence)
    {
        sequence = 0;
        var transaction = new Win32PrivateClipboardTransaction();
        if (!transaction.Prepare() || !transaction.Open()) return false;
        var empty = transaction.IsEmpty();
        transaction.Close();
        return empty && GetClipboardSequenceNumber() == 0;
    }

    /// <summary>
    /// The clipboard is still in the state this process published as sequence: the sequence reads the
    /// same before and after checking that the owner is this process's clipboard owner window.
    /// </summary>
    internal static bool PrivateClipboardSequenceStillOwned(uint sequence)
    {
        var owner = Win32PrivateClipboardTransaction.OwnerWindow;
        return ClipboardLease.RestorationPrecheckMatches(
            sequence,
            GetClipboardSequenceNumber(),
            owner != IntPtr.Zero && GetClipboardOwner() == owner,
            GetClipboardSequenceNumber());
    }
}
