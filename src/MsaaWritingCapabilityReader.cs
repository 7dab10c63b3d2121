/*
 * Decides whether the element that holds keyboard focus in the window recorded by a
 * KeyboardEpochTarget is a writable text field reachable through MSAA. If it is, the code returns
 * the field's screen bounds, an optional caret rectangle and a short identity hash. Read takes the
 * MSAA object for the foreground window's client area, follows accFocus down to the focused
 * element, and checks its role, state and bounds against the window rectangle. It then probes two
 * caret sources, the IAccessible2 text caret (ReadIa2) and the GUI-thread caret (ReadOsCaret), and
 * records their results in a MsaaCapabilityObservation that CapabilityRejectionReason judges. The
 * target is compared with the live foreground state before and after the COM work, and every COM
 * object Read gathers is released when Read ends.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Galdeto.IntelliSense.Host;

internal static class MsaaWritingCapabilityReader
{
    /// <summary>
    /// MSAA role and state bits and IA2 state bits tested by CapabilityRejectionReason; four of the
    /// MSAA state bits are also masked into the identity key in Read.
    /// </summary>
    internal const int RoleSystemText = 0x2A;
    internal const int StateSystemUnavailable = 0x00000001;
    internal const int StateSystemFocused = 0x00000004;
    internal const int StateSystemReadOnly = 0x00000040;
    internal const int StateSystemInvisible = 0x00008000;
    internal const int StateSystemOffscreen = 0x00010000;
    internal const int StateSystemFocusable = 0x00100000;
    internal const int StateSystemProtected = 0x20000000;
    internal const int Ia2StateDefunct = 0x4;
    internal const int Ia2StateEditable = 0x8;
    internal const int Ia2StateStale = 0x4000;

    /// <summary>
    /// IidAccessible is used both as the interface id for AccessibleObjectFromWindow and as the
    /// service id passed to QueryService in ReadIa2.
    /// </summary>
    private static readonly Guid IidAccessible = new("618736E0-3C3D-11CF-810C-00AA00389B71");
    private static readonly Guid IidAccessible2 = new("E89F726E-C4F4-4C19-BB19-B647D7FA8478");
    /// <summary>
    /// -4 reinterpreted as unsigned is OBJID_CLIENT, so AccessibleObjectFromWindow returns the
    /// object for the window's client area rather than its frame.
    /// </summary>
    private const uint ObjidClient = unchecked((uint)-4);
    private const int ChildSelf = 0;
    /// <summary>
    /// Bounds the accFocus walk in Read, so a chain of objects that keeps reporting new focus
    /// objects stops after 32 steps.
    /// </summary>
    private const int MaximumFocusDepth = 32;
    /// <summary>
    /// IA2 special offset meaning "the character at the caret", and IA2's screen-relative
    /// coordinate type, both passed to get_characterExtents.
    /// </summary>
    private const int Ia2TextOffsetCaret = -2;
    private const int Ia2CoordinateScreenRelative = 0;

    /// <summary>
    /// Returns an HRESULT; Read treats any negative value, or a null object, as MSAA being
    /// unavailable.
    /// </summary>
    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(
        nint window,
        uint objectId,
        ref Guid interfaceId,
        [MarshalAs(UnmanagedType.Interface)] out Accessibility.IAccessible? accessible);

    /// <summary>
    /// IServiceProvider declared locally; PreserveSig makes QueryService return the HRESULT instead
    /// of throwing on failure.
    /// </summary>
    [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IComServiceProvider
    {
        [PreserveSig]
        int QueryService(ref Guid service, ref Guid interfaceId, out nint value);
    }

    /// <summary>
    /// Declares every IAccessible method and then the IAccessible2 methods in vtable order, so that
    /// role, get_states and get_uniqueID, the only ones called, land on their correct slots.
    /// Removing or reordering any earlier member would shift those slots.
    /// </summary>
    [ComImport, Guid("E89F726E-C4F4-4C19-BB19-B647D7FA8478"),
     InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IAccessible2Prefix
    {
        [PreserveSig] int get_accParent(out nint value);
        [PreserveSig] int get_accChildCount(out int value);
        [PreserveSig] int get_accChild([MarshalAs(UnmanagedType.Struct)] object child, out nint value);
        [PreserveSig] int get_accName([MarshalAs(UnmanagedType.Struct)] object child, out nint value);
        [PreserveSig] int get_accValue([MarshalAs(UnmanagedType.Struct)] object child, out nint value);
        [PreserveSig] int get_accDescription([MarshalAs(UnmanagedType.Struct)] object child, out nint value);
        [PreserveSig] int get_accRole([MarshalAs(UnmanagedType.Struct)] object child, [MarshalAs(UnmanagedType.Struct)] out object value);
        [PreserveSig] int get_accState([MarshalAs(UnmanagedType.Struct)] object child, [MarshalAs(UnmanagedType.Struct)] out object value);
        [PreserveSig] int get_accHelp([MarshalAs(UnmanagedType.Struct)] object child, out nint value);
        [PreserveSig] int get_accHelpTopic(out nint helpFile, [MarshalAs(UnmanagedType.Struct)] object child, out int topic);
        [PreserveSig] int get_accKeyboardShortcut([MarshalAs(UnmanagedType.Struct)] object child, out nint value);
        [PreserveSig] int get_accFocus([MarshalAs(UnmanagedType.Struct)] out object value);
        [PreserveSig] int get_accSelection([MarshalAs(UnmanagedType.Struct)] out object value);
        [PreserveSig] int get_accDefaultAction([MarshalAs(UnmanagedType.Struct)] object child, out nint value);
        [PreserveSig] int accSelect(int flags, [MarshalAs(UnmanagedType.Struct)] object child);
        [PreserveSig] int accLocation(out int left, out int top, out int width, out int height, [MarshalAs(UnmanagedType.Struct)] object child);
        [PreserveSig] int accNavigate(int direction, [MarshalAs(UnmanagedType.Struct)] object start, [MarshalAs(UnmanagedType.Struct)] out object value);
        [PreserveSig] int accHitTest(int x, int y, [MarshalAs(UnmanagedType.Struct)] out object value);
        [PreserveSig] int accDoDefaultAction([MarshalAs(UnmanagedType.Struct)] object child);
        [PreserveSig] int put_accName([MarshalAs(UnmanagedType.Struct)] object child, [MarshalAs(UnmanagedType.BStr)] string value);
        [PreserveSig] int put_accValue([MarshalAs(UnmanagedType.Struct)] object child, [MarshalAs(UnmanagedType.BStr)] string value);
        [PreserveSig] int get_nRelations(out int value);
        [PreserveSig] int get_relation(int index, out nint value);
        [PreserveSig] int get_relations(int maximum, nint relations, out int count);
        [PreserveSig] int role(out int value);
        [PreserveSig] int scrollTo(int scrollType);
        [PreserveSig] int scrollToPoint(int coordinateType, int x, int y);
        [PreserveSig] int get_groupPosition(out int level, out int similarItems, out int position);
        [PreserveSig] int get_states(out int value);
        [PreserveSig] int get_extendedRole(out nint value);
        [PreserveSig] int get_localizedExtendedRole(out nint value);
        [PreserveSig] int get_nExtendedStates(out int value);
        [PreserveSig] int get_extendedStates(int maximum, out nint values, out int count);
        [PreserveSig] int get_localizedExtendedStates(int maximum, out nint values, out int count);
        [PreserveSig] int get_uniqueID(out int value);
    }

    /// <summary>
    /// Only the first four IAccessibleText methods, in vtable order, so get_characterExtents falls
    /// on the fourth slot; it is the only one called.
    /// </summary>
    [ComImport, Guid("24FD2FFB-3AAD-4A08-8335-A3AD89C0FB4B"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAccessibleTextPrefix
    {
        [PreserveSig] int addSelection(int startOffset, int endOffset);
        [PreserveSig] int get_attributes(int offset, out int startOffset, out int endOffset, out nint attributes);
        [PreserveSig] int get_caretOffset(out int offset);
        [PreserveSig] int get_characterExtents(int offset, int coordinateType, out int x, out int y, out int width, out int height);
    }

    /// <summary>
    /// Returns null with rejectionReason naming the first failed check, or a capability with reason
    /// "NONE". observation is always assigned and is filled in as checks pass, so a caller can see
    /// how far a rejected read got.
    /// </summary>
    internal static MsaaWritingCapability? Read(
        KeyboardEpochTarget target,
        out string rejectionReason,
        out MsaaCapabilityObservation observation)
    {
        // This default is what the caller sees when AccessibleObjectFromWindow throws, fails or
        // yields no object.
        rejectionReason = "MSAA_UNAVAILABLE";
        observation = new MsaaCapabilityObservation(
            null, null, false, null, null, false, false, false, false, false, false, false);
        var foreground = new nint(target.ForegroundHwnd);
        // Stops before any COM call if focus, process, thread or keyboard layout already differ
        // from the snapshot.
        if (!TargetStillCurrent(target))
        {
            rejectionReason = "TARGET_CHANGED";
            return null;
        }
        var interfaceId = IidAccessible;
        int hr;
        Accessibility.IAccessible? current;
        try
        {
            hr = AccessibleObjectFromWindow(foreground, ObjidClient, ref interfaceId, out current);
        }
        catch
        {
            return null;
        }
        if (hr < 0 || current is null) return null;
        // Holds each distinct COM object reached during the read, so the finally block can release
        // them all even on early returns.
        var retained = new List<object>();
        Retain(retained, current);
        try
        {
            int childId = ChildSelf;
            // accFocus may return an object (descend into it), an integer child id (resolve it
            // with get_accChild), or anything else (stop, keeping current as the focused element).
            for (var depth = 0; depth < MaximumFocusDepth; depth++)
            {
                var focus = Safe(() => current.accFocus);
                if (focus is Accessibility.IAccessible accessible
                    && !ReferenceEquals(accessible, current))
                {
                    Retain(retained, accessible);
                    current = accessible;
                    childId = ChildSelf;
                    continue;
                }
                // A non-integer value, null, zero or a negative id ends the walk. An object equal
                // to current also ends up here, because Convert.ToInt32 fails on it.
                if (!TryVariantInt(focus, out var descendantId) || descendantId <= 0)
                    break;
                // If get_accChild does not yield an object, the loop breaks with childId still
                // set, so role, state and location are read for that simple child through its
                // parent.
                childId = descendantId;
                if (Safe(() => current.get_accChild(descendantId)) is not Accessibility.IAccessible child)
                    break;
                Retain(retained, child);
                current = child;
                childId = ChildSelf;
            }

            if (!TryVariantInt(Safe(() => current.get_accRole(childId)), out var role))
            {
                rejectionReason = "ROLE_UNKNOWN";
                return null;
            }
            observation = observation with { MsaaRole = role };
            if (!TryVariantInt(Safe(() => current.get_accState(childId)), out var state))
            {
                rejectionReason = "STATE_UNKNOWN";
                return null;
            }
            observation = observation with { MsaaState = state };
            // IA2 fields are still unset here, so only the four state reasons or ROLE_NOT_TEXT can
            // come back. A non-text role is deliberately not rejected yet, because IA2 may still
            // qualify the element.
            var stateReason = CapabilityRejectionReason(role, state, observation);
            if (stateReason == "PROTECTED" || stateReason == "READ_ONLY"
                || stateReason == "NOT_AVAILABLE" || stateReason == "NOT_FOCUSED")
            {
                rejectionReason = stateReason;
                return null;
            }
            int left = 0, top = 0, width = 0, height = 0;
            // The IAccessible interop turns a failing HRESULT into an exception, which is why a
            // catch is needed here rather than a return-code check.
            try { current.accLocation(out left, out top, out width, out height, childId); }
            catch { rejectionReason = "BOUNDS_UNKNOWN"; return null; }
            // The field must be at least 4x4 pixels, and at least 90% of its area must lie inside
            // the foreground window rectangle.
            if (width < 4 || height < 4 || !NativeMethods.GetWindowRect(foreground, out var window)
                || !MostlyWithin(left, top, width, height, window))
            {
                rejectionReason = "BOUNDS_INVALID";
                return null;
            }
            var bounds = new PhysicalBounds(left, top, width, height);
            // The GUI-thread caret is probed whether or not IA2 turns out to be available.
            var osCaret = ReadOsCaret(target, bounds, window);
            observation = observation with
            {
                OsCaretAvailable = osCaret.Available,
                OsCaretTargetBound = osCaret.TargetBound,
                OsCaretOwned = osCaret.Owned
            };
            var ia2Identity = "NONE";
            CaretGeometry? caret = null;
            // The conversion of an int always succeeds, so this only tests for ChildSelf. IA2 is
            // read only for a full object, because a simple child has no interfaces of its own; a
            // simple child must have the text role.
            if (TryVariantInt(childId, out var childNumber) && childNumber == ChildSelf)
                observation = ReadIa2(current, retained, target, bounds, window, observation, out ia2Identity, out caret);
            else if (role != RoleSystemText)
            {
                rejectionReason = "ROLE_NOT_TEXT";
                return null;
            }
            // Second evaluation, now including the IA2 results. IA2 state bits and, for non-text
            // roles, the IA2 text, identity and caret requirements apply here.
            var capabilityReason = CapabilityRejectionReason(role, state, observation);
            if (capabilityReason is not null)
            {
                rejectionReason = capabilityReason;
                return null;
            }
            // The COM calls above take time, so focus may have moved; a result computed for a
            // window that lost focus is discarded.
            if (!TargetStillCurrent(target))
            {
                rejectionReason = "TARGET_CHANGED";
                return null;
            }
            // The IA2 caret wins only when it lies within the field and passes ExactCaretGeometry.
            // Otherwise the OS caret is used only if it passed its ownership checks, or none at
            // all. The mechanism name below uses the same rule, so it always matches the chosen
            // geometry.
            var selectedCaret = observation.Ia2CaretOwned && caret is CaretGeometry ia2
                && ExactCaretGeometry(ia2)
                    ? ia2
                    : osCaret.Owned ? osCaret.Geometry : null;
            var captureMechanism = observation.Ia2CaretOwned && caret is CaretGeometry ia2Exact
                && ExactCaretGeometry(ia2Exact)
                    ? "IA2_TEXT_CARET"
                    : osCaret.Owned && osCaret.Geometry is not null
                        ? "OS_GUI_THREAD_CARET"
                        : null;
            // The width is floored at 1, so a zero-width caret of height 18 gives 1x18 visual
            // bounds.
            var visualBounds = selectedCaret is null
                ? default(PhysicalBounds?)
                : new PhysicalBounds(
                    selectedCaret.Value.X, selectedCaret.Value.Y,
                    Math.Max(1, selectedCaret.Value.Width),
                    selectedCaret.Value.Height);
            // Records the chosen caret source and every probe flag, so the identity changes when
            // caret availability changes even if the field stays put, e.g.
            // "IA2_TEXT_CARET|True|True|False|False|False".
            var geometryKey = string.Join('|', new object[]
            {
                captureMechanism ?? "NONE",
                observation.Ia2CaretExtentsAvailable,
                observation.Ia2CaretOwned,
                observation.OsCaretAvailable,
                observation.OsCaretTargetBound,
                observation.OsCaretOwned
            });
            // Inputs to the identity hash. State is masked to the protected, focusable, read-only
            // and focused bits, so other MSAA state changes keep the same identity. ia2Identity is the
            // IA2 identity hash, or "NONE".
            var key = string.Join('|', new object?[]
            {
                target.ForegroundHwnd, target.NativeFocusHwnd, target.ProcessId, target.InputThreadId,
                target.KeyboardLayout, left, top, width, height, role,
                state & (StateSystemProtected | StateSystemFocusable | StateSystemReadOnly | StateSystemFocused),
                observation.Ia2Role, observation.Ia2State, ia2Identity, geometryKey
            });
            rejectionReason = "NONE";
            return new MsaaWritingCapability(
                bounds,
                visualBounds,
                captureMechanism,
                role,
                state,
                Hash(key));
        }
        finally
        {
            // Releases in reverse order of acquisition, children before parents; exceptions are
            // swallowed so one failed release does not skip the rest. The returned capability
            // holds only copied values, not these objects.
            for (var i = retained.Count - 1; i >= 0; i--)
            {
                var value = retained[i];
                try { if (Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match is reported. For example, state 0x00100044
    /// (focusable, read-only, focused) yields READ_ONLY before the focus test is reached. State
    /// 0x00100004 with role 0x2A and no IA2 yields null.
    /// </summary>
    internal static string? CapabilityRejectionReason(
        int role,
        int state,
        MsaaCapabilityObservation observation)
    {
        if ((state & StateSystemProtected) != 0) return "PROTECTED";
        if ((state & StateSystemReadOnly) != 0) return "READ_ONLY";
        if ((state & (StateSystemUnavailable | StateSystemInvisible | StateSystemOffscreen)) != 0)
            return "NOT_AVAILABLE";
        // Both bits are required: a focusable element that is not focused, or a focused one that
        // is not focusable, is rejected.
        if ((state & StateSystemFocused) == 0 || (state & StateSystemFocusable) == 0)
            return "NOT_FOCUSED";
        // When IA2 state is known, its bits apply to every role, so a text-role field whose IA2
        // state lacks the editable bit is still rejected.
        if (observation.Ia2Available
            && observation.Ia2State is int ia2State)
        {
            if ((ia2State & Ia2StateDefunct) != 0) return "IA2_DEFUNCT";
            if ((ia2State & Ia2StateStale) != 0) return "IA2_STALE";
            if ((ia2State & Ia2StateEditable) == 0) return "IA2_NOT_EDITABLE";
        }
        // A text role that passed the state checks needs nothing more; neither IA2 nor a caret is
        // required.
        if (role == RoleSystemText) return null;
        // Any other role is accepted only through IA2, and needs a known role and state, the text
        // interface, a unique id, caret extents and a caret lying inside the field.
        if (!observation.Ia2Available)
            return "ROLE_NOT_TEXT";
        if (observation.Ia2Role is null or 0)
            return "IA2_ROLE_UNKNOWN";
        if (observation.Ia2State is null)
            return "IA2_STATE_UNKNOWN";
        if ((observation.Ia2State.Value & Ia2StateDefunct) != 0) return "IA2_DEFUNCT";
        if (observation.Ia2Stale) return "IA2_STALE";
        if (!observation.Ia2Editable) return "IA2_NOT_EDITABLE";
        if (!observation.Ia2TextAvailable) return "IA2_TEXT_UNAVAILABLE";
        if (!observation.Ia2IdentityAvailable) return "IA2_IDENTITY_UNAVAILABLE";
        if (!observation.Ia2CaretExtentsAvailable) return "IA2_CARET_EXTENTS_UNAVAILABLE";
        if (!observation.Ia2CaretOwned) return "IA2_CARET_NOT_OWNED";
        return null;
    }

    /// <summary>
    /// Reaches IAccessible2 through QueryService on the MSAA object. Any failure or exception
    /// returns the incoming observation unchanged, leaving Ia2Available false.
    /// </summary>
    private static MsaaCapabilityObservation ReadIa2(
        Accessibility.IAccessible current,
        List<object> retained,
        KeyboardEpochTarget target,
        PhysicalBounds bounds,
        NativeMethods.Rect window,
        MsaaCapabilityObservation observation,
        out string identityHash,
        out CaretGeometry? caret)
    {
        identityHash = "NONE";
        caret = null;
        try
        {
            if (current is not IComServiceProvider provider) return observation;
            var service = IidAccessible;
            var interfaceId = IidAccessible2;
            // QueryService hands back a raw pointer carrying its own reference.
            // GetObjectForIUnknown wraps it with a separate reference, so the raw one is released
            // in finally whether or not wrapping succeeds.
            if (provider.QueryService(ref service, ref interfaceId, out var value) != 0
                || value == nint.Zero) return observation;
            object accessible;
            try { accessible = Marshal.GetObjectForIUnknown(value); }
            finally { Marshal.Release(value); }
            if (accessible is not IAccessible2Prefix ia2) return observation;
            // Added to the caller's list so Read's finally releases it.
            Retain(retained, accessible);
            // Each IA2 read is independent: a failing call leaves only that value null or false
            // instead of abandoning the whole probe.
            int? role = ia2.role(out var roleValue) == 0 ? roleValue : null;
            int? state = ia2.get_states(out var stateValue) == 0 ? stateValue : null;
            // A unique id of 0 counts as unavailable. The hash binds the id to the window and
            // process, so the same id from another window hashes differently.
            var identityAvailable = ia2.get_uniqueID(out var uniqueId) == 0 && uniqueId != 0;
            if (identityAvailable)
                identityHash = Hash(string.Join('|', "IA2", target.ForegroundHwnd, target.ProcessId, uniqueId));
            // The type test performs a QueryInterface for IAccessibleText on the IA2 object.
            var textAvailable = accessible is IAccessibleTextPrefix;
            var extentsAvailable = false;
            var caretOwned = false;
            if (textAvailable)
            {
                extentsAvailable = ((IAccessibleTextPrefix)accessible)
                    .get_characterExtents(
                        Ia2TextOffsetCaret,
                        Ia2CoordinateScreenRelative,
                        out var caretX,
                        out var caretY,
                        out var caretWidth,
                        out var caretHeight) == 0;
                if (extentsAvailable)
                {
                    caret = new CaretGeometry(caretX, caretY, caretWidth, caretHeight);
                    // The caret is owned only if its size is within the limits of
                    // ValidCaretGeometry and at least 90% of it lies inside both the field bounds
                    // and the window.
                    caretOwned = ValidCaretGeometry(caret.Value)
                        && MostlyWithinCaret(caret.Value, bounds, window);
                }
            }
            return observation with
            {
                Ia2Available = true,
                Ia2Role = role,
                Ia2State = state,
                Ia2TextAvailable = textAvailable,
                Ia2IdentityAvailable = identityAvailable,
                Ia2CaretExtentsAvailable = extentsAvailable,
                Ia2CaretOwned = caretOwned
            };
        }
        catch { return observation; }
    }

    /// <summary>
    /// Caret rectangle in screen pixels.
    /// </summary>
    private readonly record struct CaretGeometry(int X, int Y, int Width, int Height);

    /// <summary>
    /// Available means a caret was read and converted to screen coordinates. TargetBound means the
    /// focus and caret windows are the snapshot's focus window, owned by its thread and process.
    /// Owned additionally requires valid geometry inside the field and window.
    /// </summary>
    private readonly record struct OsCaretProbe(
        bool Available, bool TargetBound, bool Owned, CaretGeometry? Geometry);

    /// <summary>
    /// Reads the caret of the target's input thread with GetGUIThreadInfo. The caret rectangle is
    /// in client coordinates of the caret window, so only its top-left is mapped to the screen, and
    /// the size is taken from the rectangle. Any exception gives an all-false probe.
    /// </summary>
    private static OsCaretProbe ReadOsCaret(
        KeyboardEpochTarget target,
        PhysicalBounds bounds,
        NativeMethods.Rect window)
    {
        try
        {
            // GetGUIThreadInfo requires the structure size to be set before the call.
            var info = new NativeMethods.GuiThreadInfo
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.GuiThreadInfo>()
            };
            if (!NativeMethods.GetGUIThreadInfo(target.InputThreadId, ref info)
                || info.Caret == nint.Zero)
                return new OsCaretProbe(false, false, false, null);
            var topLeft = new NativeMethods.Point { X = info.CaretRect.Left, Y = info.CaretRect.Top };
            var width = info.CaretRect.Right - info.CaretRect.Left;
            var height = info.CaretRect.Bottom - info.CaretRect.Top;
            // A zero-width caret is allowed, since thin carets are common, but a zero or negative
            // height is not.
            if (width < 0 || height <= 0
                || !NativeMethods.ClientToScreen(info.Caret, ref topLeft))
                return new OsCaretProbe(false, false, false, null);
            var owningThread = NativeMethods.GetWindowThreadProcessId(info.Caret, out var owningProcess);
            var threadOwner = info.Focus.ToInt64() == target.NativeFocusHwnd
                && info.Caret.ToInt64() == target.NativeFocusHwnd
                && owningThread == target.InputThreadId && owningProcess == target.ProcessId;
            var geometry = new CaretGeometry(
                topLeft.X, topLeft.Y, Math.Max(1, width), height);
            var owned = threadOwner
                && ValidCaretGeometry(geometry)
                && MostlyWithinCaret(geometry, bounds, window);
            return new OsCaretProbe(true, threadOwner, owned, geometry);
        }
        catch
        {
            return new OsCaretProbe(false, false, false, null);
        }
    }

    /// <summary>
    /// Compares the live foreground window, its focus window as reported by ForegroundFocus, the
    /// foreground window's thread and process, and that thread's keyboard layout with the snapshot.
    /// Any difference means the target changed.
    /// </summary>
    private static bool TargetStillCurrent(KeyboardEpochTarget target)
    {
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground.ToInt64() != target.ForegroundHwnd
            || NativeMethods.ForegroundFocus(foreground).ToInt64() != target.NativeFocusHwnd)
            return false;
        var thread = NativeMethods.GetWindowThreadProcessId(foreground, out var process);
        return process == target.ProcessId && thread == target.InputThreadId
            && NativeMethods.GetKeyboardLayout(thread).ToInt64() == target.KeyboardLayout;
    }

    /// <summary>
    /// True when the overlap with the rectangle covers at least 90% of the area; longs keep the
    /// multiplications from overflowing. For a 100x20 rect at 0,0 and a window right edge of 95:
    /// 1900*100 &gt;= 2000*90, so true; at 85: 1700*100 &lt; 180000, so false. Zero or negative
    /// area is false.
    /// </summary>
    private static bool MostlyWithin(int left, int top, int width, int height, NativeMethods.Rect window)
    {
        var right = (long)left + width;
        var bottom = (long)top + height;
        var horizontal = Math.Max(0, Math.Min(right, window.Right) - Math.Max(left, window.Left));
        var vertical = Math.Max(0, Math.Min(bottom, window.Bottom) - Math.Max(top, window.Top));
        var area = (long)width * height;
        return area > 0 && horizontal * vertical * 100 >= area * 90;
    }

    /// <summary>
    /// The field bounds are rounded outward to whole pixels (floor for left and top, ceiling for
    /// right and bottom) before testing. The caret width is floored at 1 so a zero-width caret
    /// still has area. The caret must pass against both the field and the window.
    /// </summary>
    private static bool MostlyWithinCaret(
        CaretGeometry caret,
        PhysicalBounds bounds,
        NativeMethods.Rect window)
    {
        var width = Math.Max(1, caret.Width);
        var height = caret.Height;
        var projected = new NativeMethods.Rect
        {
            Left = (int)Math.Floor(bounds.X),
            Top = (int)Math.Floor(bounds.Y),
            Right = (int)Math.Ceiling(bounds.X + bounds.Width),
            Bottom = (int)Math.Ceiling(bounds.Y + bounds.Height)
        };
        return MostlyWithin(caret.X, caret.Y, width, height, projected)
            && MostlyWithin(caret.X, caret.Y, width, height, window);
    }

    /// <summary>
    /// Accepts widths 0 to 512 and heights 1 to 512.
    /// </summary>
    private static bool ValidCaretGeometry(CaretGeometry caret)
    {
        return caret.Width >= 0 && caret.Height > 0 && caret.Width <= 512 && caret.Height <= 512;
    }

    /// <summary>
    /// Defers to UiaSnapshotReader.CaretLikeTextRangeBounds for the caret-shape test on width and
    /// height. Read needs it to pass before choosing the IA2 caret.
    /// </summary>
    private static bool ExactCaretGeometry(CaretGeometry caret)
    {
        return UiaSnapshotReader.CaretLikeTextRangeBounds(caret.Width, caret.Height);
    }

    /// <summary>
    /// SHA-256 of the UTF-8 bytes as uppercase hex, cut to the first 32 characters (128 bits).
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 32);

    /// <summary>
    /// Deduplicates by reference with a linear search, so the same wrapper is never released twice.
    /// </summary>
    private static void Retain(List<object> retained, object value)
    {
        if (!retained.Any(item => ReferenceEquals(item, value))) retained.Add(value);
    }

    /// <summary>
    /// Null gives false. Convert.ToInt32 accepts boxed numbers and numeric strings; it throws on
    /// COM objects, non-numeric values or overflow, which gives false.
    /// </summary>
    private static bool TryVariantInt(object? value, out int result)
    {
        try
        {
            result = value is null ? 0 : Convert.ToInt32(value);
            return value is not null;
        }
        catch { result = 0; return false; }
    }

    /// <summary>
    /// Any exception from the read yields default, null for references, so callers treat a failing
    /// COM property as absent.
    /// </summary>
    private static T? Safe<T>(Func<T> read)
    {
        try { return read(); }
        catch { return default; }
    }
}
