using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Galdeto.IntelliSense.Host;

/// <summary>
/// Caches icon lookups by normalized program name, holding at most Capacity entries. Every load
/// runs on one background STA thread that serves the shell COM calls in Load.
/// </summary>
internal sealed class ApplicationIconCache {
    private const int Capacity = 128;
    private static readonly Lazy<ApplicationIconCache> shared =
        new(() => new());

    internal static ApplicationIconCache Shared => shared.Value;
    private readonly object gate = new();
    private readonly Dictionary<string, Entry> entries =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The queue is bounded at 64. When it is full, TryAdd fails and the request resolves to null
    /// instead of blocking the caller.
    /// </summary>
    private readonly BlockingCollection<Action> work = new(64);

    private ApplicationIconCache() {
        Thread worker = new(() => {
            foreach (var action in work.GetConsumingEnumerable())
                action();
        }) {
            IsBackground = true,
            Name = "Galdeto application icons",
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    /// <summary>
    /// Returns null for blank input, input over Capacity characters, or characters outside letters,
    /// digits, space, dot, underscore, parentheses and hyphen. Example: "Notepad.EXE" becomes
    /// "notepad", and ".exe" alone becomes null.
    /// </summary>
    internal static string? NormalizeKey(string? value) {
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > Capacity
            || !System.Text.RegularExpressions.Regex.IsMatch(value, @"^[\p{L}\p{N} ._()-]+$"))
            return null;
        var key = value.Trim();
        if (key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            key = key[..^4];
        return key.Length > 0 ? key.ToLowerInvariant() : null;
    }

    internal Task<Icon?> GetAsync(string rawKey) {
        var key = NormalizeKey(rawKey);
        if (key is null) return Task.FromResult<Icon?>(null);
        lock (gate) {
            long now = Environment.TickCount64;
            if (entries.TryGetValue(key, out var entry)) {
                // A pending load or a found icon is shared indefinitely. A null result is reused
                // for 10 seconds and then retried.
                if (!entry.Task.IsCompleted || entry.Task.Result is not null || now - entry.Created < 10_000)
                    return entry.Task;
                entries.Remove(key);
            }
            // Removes whichever entry enumerates first, to stay within Capacity.
            if (entries.Count >= Capacity)
                entries.Remove(entries.First().Key);
            // Continuations run asynchronously, so awaiters never run inside the lock or on the
            // icon thread.
            var completion = new TaskCompletionSource<Icon?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is stored before queueing, so concurrent callers for the same key share
            // one task.
            entries[key] = new(completion.Task, now);
            if (!work.TryAdd(() => {
                Icon? icon = null;
                // Any load failure becomes a null result and is cached like a miss.
                try { icon = Load(key); } catch { }
                completion.TrySetResult(icon);
            }))
                completion.TrySetResult(null);
            return completion.Task;
        }
    }

    /// <summary>
    /// Lookup order: running processes, then App Paths under the current user and then the machine,
    /// then the system and Windows directories.
    /// </summary>
    private static Icon? Load(string key) {
        var processes = Process.GetProcessesByName(key);
        try {
            foreach (var process in processes) {
                try {
                    string? path = process.MainModule?.FileName;
                    string name = FriendlyName(path, key);
                    uint length = 512;
                    var aumid = new StringBuilder((int)length);
                    // A nonzero return, as for a process without a package identity, falls through
                    // to the executable path.
                    if (GetApplicationUserModelId(process.Handle, ref length, aumid) == 0
                        && ShellImage("shell:AppsFolder\\" + aumid) is { } packaged)
                        return new(packaged, name);
                    if (LocalExecutable(path) && ShellImage(path!) is { } exe)
                        return new(exe, name);
                } catch { }
            }
        } finally {
            // Disposes every process returned, including those skipped by an early return.
            foreach (var process in processes) process.Dispose();
        }

        string[] roots = [
            System.Environment.SystemDirectory,
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
        ];
        foreach (var registry in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
            using var registeredExecutable = registry.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + key + ".exe");
            // Takes the key's default value with surrounding quotes removed.
            var executable = (registeredExecutable?.GetValue(null) as string)?.Trim('"');
            if (LocalExecutable(executable) && ShellImage(executable!) is { } registeredImage)
                return new(registeredImage, FriendlyName(executable, key));
        }
        foreach (string root in roots) {
            string path = Path.Combine(root, key + ".exe");
            if (LocalExecutable(path) && File.Exists(path) && ShellImage(path) is { } image)
                return new(image, FriendlyName(path, key));
        }
        return null;
    }

    /// <summary>
    /// Accepts only drive-letter paths ending in .exe. Example: "C:\a.exe" passes, while
    /// "\\host\a.exe" and "a.exe" fail.
    /// </summary>
    private static bool LocalExecutable(string? path) =>
        path is { Length: > 3 }
        && char.IsLetter(path[0])
        && path[1] == ':'
        && path[2] is '\\' or '/'
        && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    private static string FriendlyName(string? path, string fallback) {
        try {
            if (!LocalExecutable(path)) return fallback;
            string? description = FileVersionInfo.GetVersionInfo(path!)
                .FileDescription?.Trim();
            // A blank or missing description falls back to the key.
            return description is { Length: > 0 } ? description : fallback;
        } catch {
            return fallback;
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string path, IntPtr context, ref Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetApplicationUserModelId(
        IntPtr process,
        ref uint length,
        StringBuilder value);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory {
        [PreserveSig]
        int GetImage(SizeI size, uint flags, out IntPtr bitmap);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SizeI {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Returns a 32x32 image. It is frozen so that threads other than the icon worker can use it.
    /// </summary>
    private static BitmapSource? ShellImage(string parsingName) {
        Guid iid = typeof(IShellItemImageFactory).GUID;
        if (SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid,
            out var factory) != 0 || factory is null)
            return null;
        IntPtr bitmap = IntPtr.Zero;
        try {
            if (factory.GetImage(new() { X = 32, Y = 32 }, 4, out bitmap) != 0
                || bitmap == IntPtr.Zero)
                return null;
            var source = Imaging.CreateBitmapSourceFromHBitmap(
                bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        } finally {
            // The bitmap handle and the COM factory are released on every path, including
            // failures.
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            Marshal.FinalReleaseComObject(factory);
        }
    }

    internal sealed record Icon(BitmapSource Image, string Name);
    private sealed record Entry(Task<Icon?> Task, long Created);
}
