using System.Runtime.InteropServices;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// One open-empty-set-close pass over the Windows clipboard. EmptyClipboard makes the window that
/// opened the clipboard its owner, and with no window SetClipboardData fails, so every transaction
/// opens through one hidden message-only window that lives as long as the process, on its own
/// thread that pumps messages. Ownership therefore survives the short-lived threads that publish.
/// </summary>
internal sealed class Win32PrivateClipboardTransaction : IPrivateClipboardTransaction
{
    private static readonly object ownerGate = new();
    private static IntPtr ownerWindow;

    private bool opened;
    private bool emptied;
    private bool closed;

    /// <summary>
    /// The process's clipboard owner window, or zero before the first Prepare.
    /// </summary>
    internal static IntPtr OwnerWindow => Volatile.Read(ref ownerWindow);

    /// <summary>
    /// Creates the owner window on first use. A failed creation is retried by the next Prepare.
    /// </summary>
    public bool Prepare()
    {
        lock (ownerGate)
        {
            if (ownerWindow == IntPtr.Zero) Volatile.Write(ref ownerWindow, CreateOwnerWindow());
            return ownerWindow != IntPtr.Zero;
        }
    }

    public bool Open()
    {
        if (opened || OwnerWindow == IntPtr.Zero) return false;
        opened = NativeMethods.OpenClipboard(OwnerWindow);
        return opened;
    }

    public uint SequenceNumber() => NativeMethods.GetClipboardSequenceNumber();

    /// <summary>
    /// CountClipboardFormats returns zero both for an empty clipboard and on failure, so zero counts
    /// as empty only when no error was recorded.
    /// </summary>
    public bool IsEmpty()
    {
        if (!opened) return false;
        Marshal.SetLastPInvokeError(0);
        return NativeMethods.CountClipboardFormats() == 0 && Marshal.GetLastPInvokeError() == 0;
    }

    public bool Empty()
    {
        if (!opened || !NativeMethods.EmptyClipboard()) return false;
        emptied = true;
        return true;
    }

    public bool SetDword(string formatName, int value)
    {
        if (!opened) return false;
        var format = NativeMethods.RegisterClipboardFormat(formatName);
        return format != 0 && SetGlobal(format, BitConverter.GetBytes(value));
    }

    /// <summary>
    /// CF_UNICODETEXT is the UTF-16 text followed by one NUL.
    /// </summary>
    public bool SetUnicodeText(string exactText)
    {
        if (!opened) return false;
        var bytes = new byte[(exactText.Length + 1) * sizeof(char)];
        MemoryMarshal.AsBytes(exactText.AsSpan()).CopyTo(bytes);
        return SetGlobal(NativeMethods.CfUnicodeText, bytes);
    }

    public bool Close()
    {
        if (!opened) return false;
        opened = false;
        closed = NativeMethods.CloseClipboard();
        return closed;
    }

    /// <summary>
    /// Only after this transaction emptied and closed the clipboard: the owner must still be this
    /// process's owner window, and two sequence readings around that check must agree and be nonzero.
    /// </summary>
    public bool TryGetStableOwnedSequence(out uint sequence)
    {
        sequence = 0;
        if (!closed || !emptied) return false;
        var first = NativeMethods.GetClipboardSequenceNumber();
        var owner = NativeMethods.GetClipboardOwner() == OwnerWindow;
        var second = NativeMethods.GetClipboardSequenceNumber();
        if (first == 0 || first != second || !owner) return false;
        sequence = second;
        return true;
    }

    /// <summary>
    /// On success the system owns the memory; on failure it is freed here.
    /// </summary>
    private static bool SetGlobal(uint format, byte[] payload)
    {
        var memory = NativeMethods.GlobalAlloc(NativeMethods.GmemMoveable, (UIntPtr)(uint)payload.Length);
        if (memory == IntPtr.Zero) return false;
        var target = NativeMethods.GlobalLock(memory);
        if (target == IntPtr.Zero)
        {
            NativeMethods.GlobalFree(memory);
            return false;
        }
        Marshal.Copy(payload, 0, target, payload.Length);
        NativeMethods.GlobalUnlock(memory);
        if (NativeMethods.SetClipboardData(format, memory) != IntPtr.Zero) return true;
        NativeMethods.GlobalFree(memory);
        return false;
    }

    /// <summary>
    /// A message-only STATIC window needs no window class of its own. The thread pumps messages so
    /// that WM_DESTROYCLIPBOARD, sent when another application empties the clipboard, never blocks
    /// the sender.
    /// </summary>
    private static IntPtr CreateOwnerWindow()
    {
        var created = IntPtr.Zero;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            created = NativeMethods.CreateWindowEx(
                0, "STATIC", "Galdeto clipboard owner", 0, 0, 0, 0, 0,
                NativeMethods.HwndMessage, IntPtr.Zero, NativeMethods.GetModuleHandle(null), IntPtr.Zero);
            ready.Set();
            if (created == IntPtr.Zero) return;
            while (NativeMethods.GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
            {
                NativeMethods.TranslateMessage(ref message);
                NativeMethods.DispatchMessage(ref message);
            }
        })
        {
            IsBackground = true,
            Name = "Galdeto clipboard owner",
        };
        thread.Start();
        ready.Wait();
        return created;
    }
}
