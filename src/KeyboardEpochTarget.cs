namespace Galdeto.IntelliSense.Host;

/// <summary>
/// The route keyboard input takes: the foreground window, its focused native window, the owning
/// process and input thread, and the thread's keyboard layout. Positional record, so two targets
/// are equal only when all five parts are equal; a changed layout is a changed target.
/// </summary>
internal sealed record KeyboardEpochTarget(
    long ForegroundHwnd,
    long NativeFocusHwnd,
    int ProcessId,
    uint InputThreadId,
    long KeyboardLayout);
