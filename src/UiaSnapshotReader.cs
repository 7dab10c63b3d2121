/*
 * Reads the focused text field of another process's foreground window through UI Automation,
 * backed by Win32 helpers, and turns it into a classified UiaSnapshot. Every entry point follows
 * the same pattern. It captures the foreground HWND, its native focus HWND and its process id. It
 * accepts UIA's focused element only if its parent chain reaches that native focus inside the same
 * process. After reading, it re-checks the target with TargetStillCurrent and
 * FocusedElementStillCurrent and returns null on any motion or exception. ReadFocused classifies
 * the field by keyword matching into purpose, mode and protection, blanks the text of protected
 * fields, and signs content and geometry separately with truncated SHA-256 digests.
 * ReadFocusedCaretGeometry and ReadCorrectedWordBounds re-validate an earlier snapshot's identity
 * before returning caret or word bounds.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Automation;

namespace Galdeto.IntelliSense.Host;

static class UiaSnapshotReader
{
    /// <summary>
    /// Cap on text taken from a field. Reads request one character more, so a result longer than
    /// this shows the field overflowed. An overflowing TextPattern document is read as a window
    /// around the selection, while an overflowing ValuePattern value is dropped.
    /// </summary>
    private const int MaximumWritingCharacters = 16_000;
    /// <summary>
    /// Upper bound on parent steps in FocusedElementBelongsToNativeFocus. A walk that has not
    /// reached the native focus HWND within this many ancestors rejects the focused element.
    /// </summary>
    private const int MaximumOwnerAncestryDepth = 64;
    /// <summary>
    /// A focused read that has not finished after this long no longer holds up its caller; the
    /// read itself is not abandoned. Same bound as the post-insertion readback.
    /// </summary>
    internal static readonly TimeSpan FocusedAutomationTimeout = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Rejection reasons for a visual verification challenge whose pixel discovery or pixel
    /// placement receipt did not arrive before the challenge expired.
    /// </summary>
    internal const string ApplicationVisualPixelDiscoveryTimeoutReason = "APPLICATION_VISUAL_PIXEL_DISCOVERY_TIMEOUT";
    internal const string ApplicationVisualPixelPlacementTimeoutReason = "APPLICATION_VISUAL_PIXEL_PLACEMENT_TIMEOUT";
    /// <summary>
    /// One Document or Window ancestor recorded during the owner walk. NativeFocusBoundary marks an
    /// element that is, or carries the handle of, the native focus HWND; WorkSurfaceId never picks
    /// such a window.
    /// </summary>
    internal sealed record WorkSurfaceAncestryEvidence(
        string RuntimeId,
        string ControlType,
        bool NativeFocusBoundary);

    /// <summary>
    /// Returns null when there is no foreground window, when it belongs to this host process or to
    /// a blocked application id, when native or UIA focus cannot be bound, when a pattern read
    /// throws, or when focus moved during sampling. Otherwise all reads happen between two
    /// TargetStillCurrent checks.
    /// </summary>
    internal static UiaSnapshot? ReadFocused(IReadOnlySet<string>? blockedApplicationIds = null)
    {
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground == IntPtr.Zero) return null;
        NativeMethods.GetWindowThreadProcessId(foreground, out var processId);
        // A pid of zero means the owner lookup failed. The host's own windows are never sampled.
        if (processId == 0 || processId == (uint)Environment.ProcessId) return null;
        var application = ApplicationId((int)processId);
        // Blocked ids are compared with the normalized name that ApplicationId produces, not with
        // the raw process name.
        if (blockedApplicationIds?.Contains(application) == true) return null;
        IntPtr nativeFocus;
        try { nativeFocus = NativeMethods.ForegroundFocus(foreground); }
        catch { return null; }
        // This cheap Win32 identity check runs before any UIA traversal, so a focus change that is
        // already visible aborts early.
        if (!TargetStillCurrent(foreground, nativeFocus, (int)processId)) return null;
        var focused = ForegroundFocusedElement(
            nativeFocus,
            (int)processId,
            out var workSurfaceId);
        if (focused is null) return null;
        // Try records success separately from the value, so an IsPassword read that throws still
        // counts as protected on the protectedField line.
        var protectedOk = Try(() => focused.Current.IsPassword, out var isProtected);
        var enabledOk = Try(() => focused.Current.IsEnabled, out var isEnabled);
        var automationId = Safe(() => focused.Current.AutomationId, "");
        var name = Safe(() => focused.Current.Name, "");
        var targetLabel = ReadTargetLabel(focused, (int)processId);
        var helpText = Safe(() => focused.Current.HelpText, "");
        var type = Safe(() => focused.Current.LocalizedControlType, "");
        // The four strings are joined with U+001F and lowercased, so every keyword search sees id,
        // name, help and type together. For example, a name of "Verification code" yields OTP from
        // SensitivePurpose.
        var semanticEvidence = string.Join('\u001F', automationId, name, helpText, type)
            .ToLowerInvariant();
        var sensitivePurpose = SensitivePurpose(semanticEvidence);
        // A field is protected if the password flag is unreadable, is set, or any sensitive
        // keyword matched. Protected fields skip the pattern reads below.
        var protectedField = !protectedOk || isProtected || sensitivePurpose != "NONE";
        var className = Safe(() => focused.Current.ClassName, "");
        var controlType = Safe(() => focused.Current.ControlType.ProgrammaticName, "unknown");
        var controlKind = ControlKind(controlType, className);
        var purpose = FieldPurpose(semanticEvidence, controlKind);
        var mode = FieldMode(purpose, controlKind, className);
        // A missing culture, or a value that is not a CultureInfo, becomes LCID 0, which
        // LanguageHint maps to "UNKNOWN".
        var uiaHint = LanguageHint(Safe(() => (focused.GetCurrentPropertyValue(AutomationElement.CultureProperty) as CultureInfo)?.LCID ?? 0, 0));
        var keyboardHint = NativeMethods.KeyboardLanguageHint(foreground);
        // The UIA culture wins over the keyboard layout. languageSource records which of the two
        // supplied the hint, or "UNKNOWN" when neither did.
        var languageHint = uiaHint != "UNKNOWN" ? uiaHint : keyboardHint;
        var languageSource = uiaHint != "UNKNOWN" ? "UIA_CULTURE" : keyboardHint != "UNKNOWN" ? "KEYBOARD_LAYOUT" : "UNKNOWN";
        // Precedence: unreadable password flag, then password, then the sensitive purpose label,
        // else ORDINARY.
        var protection = !protectedOk ? "UNKNOWN_PROTECTION" : isProtected ? "PASSWORD" : sensitivePurpose != "NONE" ? sensitivePurpose : "ORDINARY";
        var runtime = RuntimeId(focused);
        // The epoch is tied to process, hex foreground handle and UIA runtime id. For example, pid
        // 1234, hwnd 0x1A2B and runtime "42.7.3" give "pid-1234-hwnd-1A2B-rid-42.7.3" and the
        // carrier "uia-42-7-3". A failed runtime read gives "uia-unknown", which the UIA caret
        // tier refuses.
        var semanticEpochId = $"pid-{processId}-hwnd-{foreground.ToInt64():X}-rid-{runtime}";
        var stableCarrierId = "uia-" + runtime.Replace('.', '-');
        var observedText = "";
        // -1 marks offsets that are unknown or redacted.
        var workingStart = -1;
        var workingEnd = -1;
        var caret = -1;
        double? caretX = null, caretY = null, caretWidth = null, caretHeight = null;
        double? fieldX = null, fieldY = null, fieldWidth = null, fieldHeight = null;
        double? windowX = null, windowY = null, windowWidth = null, windowHeight = null;
        // Defaults to read-only; only a pattern attribute or native edit state can make the field
        // writable.
        var readOnly = true;
        var reader = "none";
        if (!protectedField)
        {
            try
            {
                if (focused.TryGetCurrentPattern(System.Windows.Automation.TextPattern.Pattern, out var textPatternValue)
                    && textPatternValue is System.Windows.Automation.TextPattern text)
                {
                    reader = "TextPattern";
                    var document = text.DocumentRange;
                    // Asking for one extra character makes the length test below detect overflow
                    // without reading the whole document.
                    observedText = document.GetText(MaximumWritingCharacters + 1);
                    var selections = text.GetSelection();
                    if (observedText.Length > MaximumWritingCharacters)
                    {
                        // With exactly one selection, the range is widened by up to 8000
                        // characters on each side and read with the 16000 cap. With no selection
                        // or several, there is no anchor and the text is dropped.
                        if (selections.Length == 1)
                        {
                            var window = selections[0].Clone();
                            window.MoveEndpointByUnit(
                                System.Windows.Automation.Text.TextPatternRangeEndpoint.Start,
                                System.Windows.Automation.Text.TextUnit.Character,
                                -8_000);
                            window.MoveEndpointByUnit(
                                System.Windows.Automation.Text.TextPatternRangeEndpoint.End,
                                System.Windows.Automation.Text.TextUnit.Character,
                                8_000);
                            observedText = window.GetText(MaximumWritingCharacters);
                            // The window replaces the document range, so Offset measures from the
                            // window start. Offsets then index observedText, not the full
                            // document.
                            document = window;
                            reader = "TextPatternWindow";
                        }
                        else
                        {
                            observedText = "";
                            reader = "none";
                        }
                    }
                    // After a discarded read no offsets are computed, and the read-only attribute
                    // falls back to the document range.
                    if (reader == "none")
                    {
                        selections = [];
                    }
                    if (selections.Length == 1)
                    {
                        // Offsets are text lengths from the range start to each endpoint. For
                        // example, a selection over characters 5 to 9 gives start 5, end 9 and
                        // caret 9. The caret is always taken as the selection end.
                        workingStart = Offset(
                            document,
                            selections[0],
                            System.Windows.Automation.Text.TextPatternRangeEndpoint.Start);
                        workingEnd = Offset(
                            document,
                            selections[0],
                            System.Windows.Automation.Text.TextPatternRangeEndpoint.End);
                        caret = workingEnd;
                        (caretX, caretY, caretWidth, caretHeight) = Bounds(selections[0]);
                    }
                    // With one selection its attribute decides, otherwise the whole range's does.
                    // NotSupported, mixed or any non-Boolean value reads as read-only through
                    // TextAttributeReadOnly.
                    readOnly = TextAttributeReadOnly(Safe(() => (selections.Length == 1
                        ? selections[0]
                        : document).GetAttributeValue(
                        System.Windows.Automation.TextPattern.IsReadOnlyAttribute),
                        AutomationElement.NotSupported));
                }
                else if (focused.TryGetCurrentPattern(
                    System.Windows.Automation.ValuePattern.Pattern,
                    out var valuePatternValue)
                    && valuePatternValue is System.Windows.Automation.ValuePattern value)
                {
                    // This fallback for controls without TextPattern has no selection data from
                    // UIA, so the selection comes from the foreground window through
                    // NativeSelection.
                    reader = "ValuePattern";
                    observedText = value.Current.Value;
                    if (observedText.Length > MaximumWritingCharacters)
                    {
                        observedText = "";
                        reader = "none";
                    }
                    readOnly = value.Current.IsReadOnly;
                    // The native selection is consulted only when text was kept; reader gains the
                    // "+Win32Selection" suffix when it is used.
                    var nativeSelection = reader == "none"
                        ? null
                        : NativeMethods.NativeSelection(foreground);
                    if (nativeSelection is { } selection)
                    {
                        workingStart = selection.Start;
                        workingEnd = selection.End;
                        caret = workingEnd;
                        reader += "+Win32Selection";
                    }
                }
            }
            catch
            {
                // Any UIA exception during the text read voids the whole snapshot rather than
                // returning partial text.
                return null;
            }
        }
        // The native edit state overrides UIA's read-only flag. Its password bit can raise
        // protection after UIA judged the field ordinary. "UNKNOWN_PROTECTION" is kept when
        // IsPassword itself was unreadable.
        if (NativeMethods.NativeEditState(foreground) is { } nativeState)
        {
            readOnly = nativeState.IsReadOnly;
            // A control that passes UIA password checks but reports ES_PASSWORD
            // is fenced as a protected field even if UIA's field role is vague.
            protectedField |= nativeState.IsPassword;
            if (nativeState.IsPassword && protectedOk) protection = "PASSWORD";
        }
        // Only otherwise unclassified fields are refined. Documents, rich edits, any TextPattern
        // reader (including "TextPatternWindow") or a multiline native edit count as PROSE;
        // everything else is MIXED.
        if (purpose == "ORDINARY_TEXT" && mode == "ORDINARY")
        {
            mode = controlKind is "DOCUMENT" or "RICH_EDIT"
                || reader.StartsWith("TextPattern", StringComparison.Ordinal)
                || NativeMethods.NativeEditMultiline(nativeFocus)
                ? "PROSE"
                : "MIXED";
        }
        // The Win32 caret fills in only when no caret-like UIA rectangle was found, and reader
        // records it with "+Win32Caret".
        if (caretX is null
            && NativeMethods.Win32Caret(foreground) is { } nativeCaret)
        {
            caretX = nativeCaret.X;
            caretY = nativeCaret.Y;
            caretWidth = nativeCaret.Width;
            caretHeight = nativeCaret.Height;
            reader += "+Win32Caret";
        }
        // An unreadable IsEnabled is reported as disabled.
        if (!enabledOk) isEnabled = false;
        try
        {
            var bounds = focused.Current.BoundingRectangle;
            // A zero-area or empty element rectangle leaves field geometry null, as does an
            // exception.
            if (!bounds.IsEmpty
                && bounds.Width > 0
                && bounds.Height > 0)
            {
                fieldX = bounds.X;
                fieldY = bounds.Y;
                fieldWidth = bounds.Width;
                fieldHeight = bounds.Height;
            }
        }
        catch
        {
            // Element geometry is an optional third morphology tier.
        }
        // The window rectangle is kept only when it has positive width and height.
        if (NativeMethods.GetWindowRect(foreground, out var windowRect)
            && windowRect.Right > windowRect.Left
            && windowRect.Bottom > windowRect.Top)
        {
            windowX = windowRect.Left;
            windowY = windowRect.Top;
            windowWidth = windowRect.Right - windowRect.Left;
            windowHeight = windowRect.Bottom - windowRect.Top;
        }
        // This is the final redaction, after native state may have raised protection. Text,
        // offsets and reader are cleared so nothing read by a pattern leaves this method, and any
        // Win32 suffixes on reader are dropped too. Caret, field and window geometry are kept.
        if (protectedField)
        {
            observedText = "";
            workingStart = workingEnd = caret = -1;
            reader = "none";
        }
        // Reported only for an unprotected, writable field whose native focus is an edit control.
        var nativeFocused = !protectedField
            && readOnly == false
            && NativeMethods.IsNativeEditFocus(nativeFocus);
        var resourceId = $"hwnd-{foreground.ToInt64():X}";
        var fieldEvidence = CreateFieldEvidence(
            targetLabel,
            name,
            helpText,
            protectedField);
        // Content and classification are digested apart from geometry, so moving the window
        // changes only geometrySignature. A caret moving within the text changes the evidence
        // through its offsets. Null values join as empty strings.
        var evidenceSignature = Digest(string.Join('\u001F',
            semanticEpochId,
            observedText,
            workingStart,
            workingEnd,
            caret,
            protectedField,
            isEnabled,
            readOnly,
            reader,
            uiaHint,
            keyboardHint,
            languageSource,
            FieldEvidenceSignature(fieldEvidence)));
        var geometrySignature = Digest(string.Join('\u001F',
            semanticEpochId,
            caretX,
            caretY,
            caretWidth,
            caretHeight,
            fieldX,
            fieldY,
            fieldWidth,
            fieldHeight,
            windowX,
            windowY,
            windowWidth,
            windowHeight));
        // The second identity check after every read. Caches are not transactional, so focus that
        // moved at any point discards the snapshot.
        if (!TargetStillCurrent(foreground, nativeFocus, (int)processId)
            || !FocusedElementStillCurrent(focused, (int)processId))
        {
            return null;
        }
        return new UiaSnapshot(
            (int)processId,
            foreground.ToInt64(),
            nativeFocus.ToInt64(),
            application,
            resourceId,
            semanticEpochId,
            stableCarrierId,
            className,
            controlType,
            controlKind,
            purpose,
            mode,
            languageHint,
            uiaHint,
            keyboardHint,
            languageSource,
            protection,
            "UNKNOWN",
            protectedField,
            isEnabled,
            readOnly,
            observedText,
            workingStart,
            workingEnd,
            caret,
            caretX,
            caretY,
            caretWidth,
            caretHeight,
            fieldX,
            fieldY,
            fieldWidth,
            fieldHeight,
            windowX,
            windowY,
            windowWidth,
            windowHeight,
            reader,
            nativeFocused,
            evidenceSignature,
            geometrySignature,
            workSurfaceId,
            fieldEvidence);
    }

    /// <summary>
    /// Uses the element UIA names as the field's label only if it lives in the same process and is
    /// not itself a password element. The name then passes through BoundedFieldLabel, and any
    /// exception yields null.
    /// </summary>
    private static string? ReadTargetLabel(
        AutomationElement focused,
        int processId)
    {
        try
        {
            var label = focused.Current.LabeledBy;
            if (label is null
                || label.Current.ProcessId != processId
                || label.Current.IsPassword)
            {
                return null;
            }
            return BoundedFieldLabel(label.Current.Name);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for protected fields, or when all three strings fail BoundedFieldLabel. The
    /// freshness value is always "CURRENT".
    /// </summary>
    internal static FieldExpectationEvidence? CreateFieldEvidence(
        string? targetLabel,
        string? accessibleName,
        string? helpText,
        bool isProtected)
    {
        if (isProtected) return null;
        var target = BoundedFieldLabel(targetLabel);
        var accessible = BoundedFieldLabel(accessibleName);
        var help = BoundedFieldLabel(helpText);
        return target is null && accessible is null && help is null
            ? null
            : new FieldExpectationEvidence(target, accessible, help, "CURRENT");
    }

    /// <summary>
    /// Null evidence signs as an empty string; null members join as empty strings before hashing.
    /// </summary>
    internal static string FieldEvidenceSignature(
        FieldExpectationEvidence? evidence)
        => evidence is null
            ? ""
            : Digest(string.Join(
                '\u001F',
                evidence.TargetLabel,
                evidence.AccessibleName,
                evidence.HelpText,
                evidence.Freshness));

    /// <summary>
    /// Rejects null, whitespace-only text, text longer than 256 characters, and control characters
    /// other than tab, LF and CR. The length test runs before trimming, so a long padded label is
    /// rejected, not shortened.
    /// </summary>
    private static string? BoundedFieldLabel(string? value)
    {
        if (value is null
            || value.Length > 256
            || string.IsNullOrWhiteSpace(value)
            || value.Any(character => char.IsControl(character)
                && character is not ('\t' or '\n' or '\r')))
        {
            return null;
        }
        return value.Trim();
    }

    /// <summary>
    /// Re-reads caret geometry for a target identified by an earlier snapshot. The request must
    /// name a non-zero window and focus, a positive pid and a carrier id of 1 to 256 characters.
    /// The live foreground, its pid and native focus must all equal the request. The Win32 caret is
    /// tried first, and UIA is read only through the lazy fallback.
    /// </summary>
    internal static FocusedCaretGeometry? ReadFocusedCaretGeometry(
        FocusedCaretGeometryRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.EpochId)
            || request.Target.ForegroundHwnd == 0
            || request.Target.NativeFocusHwnd == 0
            || request.Target.ProcessId <= 0
            || request.StableCarrierId.Length is < 1 or > 256)
        {
            return null;
        }
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground.ToInt64() != request.Target.ForegroundHwnd) return null;
        NativeMethods.GetWindowThreadProcessId(foreground, out var foregroundPid);
        // The pid is range-checked before the cast, so a value above int.MaxValue cannot wrap into
        // a match.
        if (foregroundPid == 0 || foregroundPid > int.MaxValue
            || (int)foregroundPid != request.Target.ProcessId)
        {
            return null;
        }
        var nativeFocus = NativeMethods.ForegroundFocus(foreground);
        if (!TargetIdentityMatches(
                request.Target.ForegroundHwnd,
                request.Target.NativeFocusHwnd,
                request.Target.ProcessId,
                foreground.ToInt64(),
                nativeFocus.ToInt64(),
                (int)foregroundPid)
            || !TargetStillCurrent(foreground, nativeFocus, (int)foregroundPid))
        {
            return null;
        }
        var windowBounds = WindowBounds(foreground);
        var nativeState = NativeMethods.NativeEditState(foreground);
        var nativeEditFocused = NativeMethods.IsNativeEditFocus(nativeFocus);
        // Unknown native state passes null flags, which makes the Win32 tier ineligible.
        var caretTierEligible = Win32CaretTierEligible(
            exactNativeEditFocus: nativeEditFocused,
            isReadOnly: nativeState?.IsReadOnly,
            isPassword: nativeState?.IsPassword);
        var nativeCaret = caretTierEligible
            ? NativeMethods.Win32Caret(foreground)
            : null;
        var nativeGeometry = nativeCaret is null
            ? null
            : new PhysicalBounds(
                nativeCaret.Value.X,
                nativeCaret.Value.Y,
                nativeCaret.Value.Width,
                nativeCaret.Value.Height);
        return ResolveCaretGeometryTiers(
            request,
            nativeGeometry,
            windowBounds,
            () => ReadFocusedUiaCaretGeometry(
                request,
                foreground,
                nativeFocus,
                (int)foregroundPid,
                windowBounds),
            () => TargetStillCurrent(foreground, nativeFocus, (int)foregroundPid));
    }

    /// <summary>
    /// UIA caret tier. The carrier id must come from ReadFocused's "uia-" form and must equal the
    /// one rebuilt from the current element's runtime id, which proves the same element still has
    /// focus. The element must be enabled, not a password, writable and hold a collapsed selection.
    /// </summary>
    private static FocusedCaretGeometry? ReadFocusedUiaCaretGeometry(
        FocusedCaretGeometryRequest request,
        IntPtr foreground,
        IntPtr nativeFocus,
        int foregroundPid,
        PhysicalBounds? windowBounds)
    {
        if (!request.StableCarrierId.StartsWith("uia-", StringComparison.Ordinal)
            || request.StableCarrierId.Equals("uia-unknown", StringComparison.Ordinal))
        {
            return null;
        }
        var focused = ForegroundFocusedElement(nativeFocus, foregroundPid);
        if (focused is null
            || !Try(() => focused.Current.IsPassword, out var isPassword)
            || isPassword
            || !Try(() => focused.Current.IsEnabled, out var isEnabled)
            || !isEnabled) return null;
        var runtimeRaw = RuntimeId(focused);
        if (runtimeRaw == "unknown"
            || !request.StableCarrierId.Equals(
                "uia-" + runtimeRaw.Replace('.', '-'),
                StringComparison.Ordinal))
        {
            return null;
        }
        var carrier = ElementBounds(focused);
        PhysicalBounds? caret = null;
        try
        {
            if (!focused.TryGetCurrentPattern(
                    System.Windows.Automation.TextPattern.Pattern,
                    out var textPatternValue)
                || textPatternValue is not System.Windows.Automation.TextPattern text)
            {
                return null;
            }
            var selections = text.GetSelection();
            // Non-zero comparison of start and end means a real selection rather than a caret,
            // which this tier refuses.
            if (selections.Length != 1
                || selections[0].CompareEndpoints(
                    System.Windows.Automation.Text.TextPatternRangeEndpoint.Start,
                    selections[0],
                    System.Windows.Automation.Text.TextPatternRangeEndpoint.End) != 0)
            {
                return null;
            }
            var readOnly = selections[0].GetAttributeValue(
                System.Windows.Automation.TextPattern.IsReadOnlyAttribute);
            if (TextAttributeReadOnly(readOnly)) return null;
            var (x, y, width, height) = Bounds(selections[0]);
            if (x is null || y is null || width is null || height is null) return null;
            caret = new PhysicalBounds(x.Value, y.Value, width.Value, height.Value);
        }
        catch
        {
            return null;
        }
        // The caret midpoint must fall inside the element's bounds, or inside the window when the
        // element has none. The target is then re-checked once more.
        if (caret is null
            || !CaretGeometryWithinCarrier(caret, carrier, windowBounds)
            || !TargetStillCurrent(foreground, nativeFocus, foregroundPid)
            || !FocusedElementStillCurrent(focused, foregroundPid))
        {
            return null;
        }
        return new FocusedCaretGeometry(
            request.EpochId,
            request.Target,
            request.StableCarrierId,
            request.InputSequence,
            caret,
            "UIA_TEXT_PATTERN_CARET");
    }

    /// <summary>
    /// The native caret wins when PreferWin32CaretGeometry accepts it, and the target is re-checked
    /// just before returning it. Otherwise the UIA delegate runs only when the request allows the
    /// fallback, so its reads are skipped in every other case.
    /// </summary>
    internal static FocusedCaretGeometry? ResolveCaretGeometryTiers(
        FocusedCaretGeometryRequest request,
        PhysicalBounds? nativeCaret,
        PhysicalBounds? windowBounds,
        Func<FocusedCaretGeometry?> readUiaFallback,
        Func<bool> targetStillCurrent)
    {
        var preferredNative = PreferWin32CaretGeometry(nativeCaret, windowBounds);
        if (preferredNative is not null)
        {
            return targetStillCurrent()
                ? new FocusedCaretGeometry(
                    request.EpochId,
                    request.Target,
                    request.StableCarrierId,
                    request.InputSequence,
                    preferredNative,
                    "WIN32_CARET")
                : null;
        }
        return request.AllowUiaFallback ? readUiaFallback() : null;
    }

    // UIA IsReadOnlyAttribute may legitimately expose a newer provider as
    // foreign sparse attribute data. Clean access remains Boolean; anything
    // unsupported, foreign, or deformed is the fail-closed read-only case.
    internal static bool TextAttributeReadOnly(object attribute)
        => attribute is bool value ? value : true;

    /// <summary>
    /// Accepts rectangles shaped like a caret or narrow glyph: height 2 to 256, width up to max(16,
    /// 1.5 × height). For example, height 20 allows width 30, and height 8 allows width 16.
    /// </summary>
    internal static bool CaretLikeTextRangeBounds(double width, double height)
        => double.IsFinite(width)
            && double.IsFinite(height)
            && width >= 0
            && height is >= 2 and <= 256
            && width <= Math.Max(16, height * 1.5);

    /// <summary>
    /// Locates a word just written before the caret and returns its on-screen bounds. The text
    /// immediately before the collapsed caret must be exactReplacement followed by boundary. For
    /// example, text "the cat" with the caret at 4, replacement "the" and boundary " " gives
    /// afterBoundary 3 and start 0. The range over characters 0 to 3 must then read back "the".
    /// </summary>
    internal static PhysicalBounds? ReadCorrectedWordBounds(
        long expectedForegroundHwnd,
        long expectedNativeFocusHwnd,
        string exactReplacement,
        string boundary)
    {
        // The replacement must be 1 to 128 characters with no whitespace; the boundary 1 or 2
        // characters with no line break.
        if (expectedForegroundHwnd == 0
            || expectedNativeFocusHwnd == 0
            || exactReplacement.Length is < 1 or > 128
            || boundary.Length is < 1 or > 2
            || exactReplacement.Any(char.IsWhiteSpace)
            || boundary.Any(character => character is '\n' or '\r'))
        {
            return null;
        }
        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground.ToInt64() != expectedForegroundHwnd) return null;
        var nativeFocus = NativeMethods.ForegroundFocus(foreground);
        if (nativeFocus.ToInt64() != expectedNativeFocusHwnd) return null;
        NativeMethods.GetWindowThreadProcessId(
            foreground,
            out var processId);
        // A failed pid lookup leaves 0, which ForegroundFocusedElement rejects.
        var focused = ForegroundFocusedElement(nativeFocus, (int)processId);
        if (focused is null
            || !Try(() => focused.Current.IsPassword, out var isPassword)
            || isPassword)
        {
            return null;
        }
        try
        {
            if (!focused.TryGetCurrentPattern(
                    System.Windows.Automation.TextPattern.Pattern,
                    out var textPatternValue)
                || textPatternValue is not System.Windows.Automation.TextPattern text)
            {
                return null;
            }
            var document = text.DocumentRange;
            var fullText = document.GetText(MaximumWritingCharacters + 1);
            // Fields past the text cap are refused, since offsets here must index the full
            // document text.
            if (fullText.Length > MaximumWritingCharacters) return null;
            var selections = text.GetSelection();
            if (selections.Length != 1
                || selections[0].CompareEndpoints(
                    System.Windows.Automation.Text.TextPatternRangeEndpoint.Start,
                    selections[0],
                    System.Windows.Automation.Text.TextPatternRangeEndpoint.End) != 0)
            {
                return null;
            }
            var selectionEnd = Offset(
                document,
                selections[0],
                System.Windows.Automation.Text.TextPatternRangeEndpoint.End);
            var afterBoundary = selectionEnd - boundary.Length;
            var start = afterBoundary - exactReplacement.Length;
            // Rejects a caret too close to the start for the word plus boundary, or an end offset
            // beyond the text that was read.
            if (start < 0 || afterBoundary < start || selectionEnd > fullText.Length)
            {
                return null;
            }
            if (!fullText.AsSpan(start, exactReplacement.Length)
                    .SequenceEqual(exactReplacement.AsSpan())
                || !fullText.AsSpan(afterBoundary, boundary.Length)
                    .SequenceEqual(boundary.AsSpan()))
            {
                return null;
            }
            // Moves the clone's start forward by start characters and checks that the provider
            // moved the full count. It then collapses the end onto the start and extends it by the
            // word length. The read-back text must equal the replacement exactly.
            var replacement = document.Clone();
            var moved = replacement.MoveEndpointByUnit(
                System.Windows.Automation.Text.TextPatternRangeEndpoint.Start,
                System.Windows.Automation.Text.TextUnit.Character,
                start);
            if (moved != start) return null;
            replacement.MoveEndpointByRange(
                System.Windows.Automation.Text.TextPatternRangeEndpoint.End,
                replacement,
                System.Windows.Automation.Text.TextPatternRangeEndpoint.Start);
            moved = replacement.MoveEndpointByUnit(
                System.Windows.Automation.Text.TextPatternRangeEndpoint.End,
                System.Windows.Automation.Text.TextUnit.Character,
                exactReplacement.Length);
            if (moved != exactReplacement.Length
                || replacement.GetText(-1) != exactReplacement)
            {
                return null;
            }
            // SingleLineBounds needs exactly one rectangle, so a word wrapped across lines yields
            // null.
            var bounds = SingleLineBounds(replacement);
            return bounds is not null
                && TargetStillCurrent(foreground, nativeFocus, (int)processId)
                && FocusedElementStillCurrent(focused, (int)processId)
                ? bounds
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Offset equals the length of text from the range start to the chosen endpoint. It is computed
    /// by cloning the range, moving its end onto that endpoint and counting the UTF-16 characters
    /// read back.
    /// </summary>
    private static int Offset(
        System.Windows.Automation.Text.TextPatternRange document,
        System.Windows.Automation.Text.TextPatternRange range,
        System.Windows.Automation.Text.TextPatternRangeEndpoint endpoint)
    {
        var prefix = document.Clone();
        prefix.MoveEndpointByRange(
            System.Windows.Automation.Text.TextPatternRangeEndpoint.End,
            range,
            endpoint);
        return prefix.GetText(-1).Length;
    }

    /// <summary>
    /// Binds focus without recording the work surface; used by the caret and word readers.
    /// </summary>
    private static AutomationElement? ForegroundFocusedElement(
        IntPtr nativeFocus,
        int foregroundProcessId)
        => TryForegroundFocusedElement(
            nativeFocus,
            foregroundProcessId,
            captureWorkSurface: false,
            out var focused,
            out _)
            ? focused
            : null;

    /// <summary>
    /// Binds focus and also derives the work-surface id; used by ReadFocused.
    /// </summary>
    private static AutomationElement? ForegroundFocusedElement(
        IntPtr nativeFocus,
        int foregroundProcessId,
        out string? workSurfaceId)
        => TryForegroundFocusedElement(
            nativeFocus,
            foregroundProcessId,
            captureWorkSurface: true,
            out var focused,
            out workSurfaceId)
            ? focused
            : null;

    // Native keyboard focus and UIA's shared focused element are separately
    // sampled. Only current descendants within the foreground process are
    // eligible, and an eligible element is short-wired to that native HWND's
    // UIA owner before redaction classification runs.
    private static bool TryForegroundFocusedElement(
        IntPtr nativeFocus,
        int foregroundProcessId,
        bool captureWorkSurface,
        out AutomationElement? focused,
        out string? workSurfaceId)
    {
        focused = null;
        workSurfaceId = null;
        if (nativeFocus == IntPtr.Zero || foregroundProcessId <= 0) return false;
        try
        {
            // The system-wide UIA focus and the element for the native focus HWND are fetched
            // separately, and the walk below must connect them.
            var element = AutomationElement.FocusedElement;
            var nativeFocusedElement = AutomationElement.FromHandle(nativeFocus);
            if (!FocusedElementBelongsToNativeFocus(
                    element,
                    nativeFocusedElement,
                    nativeFocus,
                    foregroundProcessId,
                    captureWorkSurface,
                    out var workSurfaceAncestry))
            {
                return false;
            }
            if (captureWorkSurface)
            {
                workSurfaceId = WorkSurfaceId(
                    foregroundProcessId,
                    workSurfaceAncestry);
            }
            focused = element;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks raw-view parents upward from the focused element, at most MaximumOwnerAncestryDepth
    /// steps. Each step's pid, handle and native-focus match go onto ownerChain. The walk stops at
    /// the first element equal to the native focus element or carrying its handle, and the binding
    /// rule decides there. Reaching the root, the depth limit or an exception returns false.
    /// </summary>
    private static bool FocusedElementBelongsToNativeFocus(
        AutomationElement focused,
        AutomationElement? nativeFocused,
        IntPtr nativeFocus,
        int foregroundProcessId,
        bool captureWorkSurface,
        out IReadOnlyList<WorkSurfaceAncestryEvidence> workSurfaceAncestry)
    {
        var ownerChain = new List<(int ProcessId, long NativeWindowHandle, bool IsNativeFocus)>(
            MaximumOwnerAncestryDepth);
        var ancestry = captureWorkSurface
            ? new List<WorkSurfaceAncestryEvidence>(2)
            : null;
        workSurfaceAncestry = ancestry
            ?? (IReadOnlyList<WorkSurfaceAncestryEvidence>)[];
        var documentSeen = false;
        var current = focused;
        try
        {
            // Process and keyboard focus of the focused element are read once, before the walk,
            // and judged with the chain.
            var focusedProcessId = focused.Current.ProcessId;
            var hasKeyboardFocus = focused.Current.HasKeyboardFocus;
            for (var depth = 0;
                 current is not null && depth < MaximumOwnerAncestryDepth;
                 depth++)
            {
                var currentProcessId = current.Current.ProcessId;
                var currentNativeHandle = current.Current.NativeWindowHandle;
                var currentIsNativeFocus = Automation.Compare(
                    current,
                    nativeFocused!);
                ownerChain.Add((
                    currentProcessId,
                    currentNativeHandle,
                    currentIsNativeFocus));
                var nativeHandleBoundary = currentIsNativeFocus
                    || currentNativeHandle == nativeFocus.ToInt64();
                // Work-surface capture ends once a document is recorded. It only covers elements
                // at or below the native focus boundary, since the walk stops there.
                if (captureWorkSurface && !documentSeen)
                {
                    var controlType = Safe(
                        () => current.Current.ControlType.ProgrammaticName,
                        "");
                    var document = controlType
                        == ControlType.Document.ProgrammaticName;
                    // A window that is itself the native focus boundary is not recorded; documents
                    // at the boundary are recorded with the flag set.
                    var nativeWindow = controlType
                        == ControlType.Window.ProgrammaticName
                        && !nativeHandleBoundary;
                    if (document || nativeWindow)
                    {
                        var runtime = RuntimeId(current);
                        if (ValidWorkSurfaceRuntimeId(runtime))
                        {
                            ancestry!.Add(new WorkSurfaceAncestryEvidence(
                                runtime,
                                controlType,
                                nativeHandleBoundary));
                            documentSeen |= document;
                        }
                    }
                }
                if (currentIsNativeFocus || currentNativeHandle == nativeFocus.ToInt64())
                {
                    return FocusedOwnerBindingMatches(
                        focusedProcessId,
                        hasKeyboardFocus,
                        foregroundProcessId,
                        nativeFocus.ToInt64(),
                        ownerChain);
                }
                current = TreeWalker.RawViewWalker.GetParent(current);
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    /// <summary>
    /// Builds an opaque id from the first valid Document runtime id and the first valid
    /// non-boundary Window runtime id, prefixed with "v1" and the pid. For example, a document
    /// "42.1" and no window hash "v1␟1234␟42.1␟" into "uia-work-" plus 24 hex digits. With neither
    /// present, the result is null.
    /// </summary>
    internal static string? WorkSurfaceId(
        int processId,
        IReadOnlyList<WorkSurfaceAncestryEvidence> ancestry)
    {
        if (processId <= 0 || ancestry.Count == 0) return null;
        string? document = null;
        string? window = null;
        foreach (var item in ancestry)
        {
            if (!ValidWorkSurfaceRuntimeId(item.RuntimeId)) continue;
            if (document is null
                && item.ControlType == ControlType.Document.ProgrammaticName)
                document = item.RuntimeId;
            else if (window is null
                && !item.NativeFocusBoundary
                && item.ControlType == ControlType.Window.ProgrammaticName)
                window = item.RuntimeId;
        }
        if (document is null && window is null) return null;
        return "uia-work-" + Digest(string.Join(
            '\u001F',
            "v1",
            processId,
            document ?? "",
            window ?? ""));
    }

    /// <summary>
    /// Rejects blank runtime ids, the "unknown" marker from RuntimeId, and anything over 1024
    /// characters.
    /// </summary>
    private static bool ValidWorkSurfaceRuntimeId(string value)
        => !string.IsNullOrWhiteSpace(value)
            && value != "unknown"
            && value.Length <= 1024;

    // The focused-owner contract succeeds at the native editor or an ancestor
    // in the same foreground process. Same-process owners created after the
    // editor, such as dialogs, are outside this target and fence below.
    internal static bool FocusedOwnerBindingMatches(
        int focusedProcessId,
        bool hasKeyboardFocus,
        int foregroundProcessId,
        long nativeFocusHwnd,
        IReadOnlyList<(int ProcessId, long NativeWindowHandle, bool IsNativeFocus)> ownerChain)
    {
        // The focused element must belong to the foreground process and report keyboard focus
        // before the chain is checked.
        return foregroundProcessId > 0
            && focusedProcessId == foregroundProcessId
            && hasKeyboardFocus
            && OwnerChainMatchesNativeFocus(
                foregroundProcessId,
                nativeFocusHwnd,
                ownerChain);
    }

    /// <summary>
    /// Scans the chain from the focused element upward, and any entry from another process fails
    /// it. An entry flagged as the native focus element passes when its handle is 0 or equals the
    /// native focus; an unflagged entry passes on an equal handle. For example, with native focus
    /// 0x500, [(10, 0, false), (10, 0x500, true)] passes, and an empty chain fails.
    /// </summary>
    internal static bool OwnerChainMatchesNativeFocus(
        int foregroundProcessId,
        long nativeFocusHwnd,
        IReadOnlyList<(int ProcessId, long NativeWindowHandle, bool IsNativeFocus)> ownerChain)
    {
        if (foregroundProcessId <= 0 || nativeFocusHwnd == 0 || ownerChain.Count == 0)
        {
            return false;
        }
        foreach (var (processId, nativeWindowHandle, isNativeFocus) in ownerChain)
        {
            if (processId != foregroundProcessId) return false;
            if (isNativeFocus) return nativeWindowHandle == 0 || nativeWindowHandle == nativeFocusHwnd;
            if (nativeWindowHandle == nativeFocusHwnd) return true;
        }
        return false;
    }

    /// <summary>
    /// Zero or negative expected values never match, so an unset identity cannot equal a failed
    /// lookup.
    /// </summary>
    internal static bool TargetIdentityMatches(
        long expectedForegroundHwnd,
        long expectedNativeFocusHwnd,
        int expectedProcessId,
        long currentForegroundHwnd,
        long currentNativeFocusHwnd,
        int currentProcessId)
        => expectedForegroundHwnd != 0
            && expectedNativeFocusHwnd != 0
            && expectedProcessId > 0
            && currentForegroundHwnd == expectedForegroundHwnd
            && currentNativeFocusHwnd == expectedNativeFocusHwnd
            && currentProcessId == expectedProcessId;

    // IUIAutomation caches are not a transaction snapshot. Re-read native focus
    // at the end of sampling; any foreground, native-focus, or process
    // motion voids the completed observation.
    private static bool TargetStillCurrent(IntPtr foreground, IntPtr nativeFocus, int foregroundProcessId)
    {
        try
        {
            var foregroundNow = NativeMethods.GetForegroundWindow();
            if (foregroundNow == IntPtr.Zero) return false;
            NativeMethods.GetWindowThreadProcessId(foregroundNow, out var foregroundPid);
            var nativeFocusNow = NativeMethods.ForegroundFocus(foregroundNow);
            if (!TargetIdentityMatches(
                foreground.ToInt64(),
                nativeFocus.ToInt64(),
                foregroundProcessId,
                foregroundNow.ToInt64(),
                nativeFocusNow.ToInt64(),
                (int)foregroundPid)
                || NativeMethods.GetWindowThreadProcessId(nativeFocusNow, out var nativeFocusPid) == 0
                || nativeFocusPid != foregroundPid)
            {
                return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// UIA's current focus must still be the same element, in the same process, and still hold
    /// keyboard focus.
    /// </summary>
    private static bool FocusedElementStillCurrent(AutomationElement expected, int foregroundProcessId)
    {
        try
        {
            var current = AutomationElement.FocusedElement;
            return Automation.Compare(expected, current)
                && current.Current.ProcessId == foregroundProcessId
                && current.Current.HasKeyboardFocus;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the first rectangle with a finite position and caret-like size, and widens it to at
    /// least 1 pixel so a zero-width caret has area. If none qualifies, FirstOrDefault gives an
    /// empty rectangle whose zero height fails the check, and all four values come back null.
    /// </summary>
    private static (double? X, double? Y, double? Width, double? Height) Bounds(System.Windows.Automation.Text.TextPatternRange range)
    {
        var rectangles = range.GetBoundingRectangles();
        if (rectangles.Length == 0) return (null, null, null, null);
        var rectangle = rectangles.FirstOrDefault(item => double.IsFinite(item.X)
            && double.IsFinite(item.Y)
            && CaretLikeTextRangeBounds(item.Width, item.Height));
        if (CaretLikeTextRangeBounds(rectangle.Width, rectangle.Height))
        {
            return (rectangle.X, rectangle.Y, Math.Max(1, rectangle.Width), rectangle.Height);
        }
        return (null, null, null, null);
    }

    /// <summary>
    /// Requires exactly one finite rectangle, 1 to 800 wide and 4 to 120 high, as the bounds of a
    /// single word.
    /// </summary>
    private static PhysicalBounds? SingleLineBounds(
        System.Windows.Automation.Text.TextPatternRange range)
    {
        var rectangles = range.GetBoundingRectangles();
        if (rectangles.Length != 1) return null;
        var rectangle = rectangles[0];
        return !rectangle.IsEmpty
            && double.IsFinite(rectangle.X)
            && double.IsFinite(rectangle.Y)
            && double.IsFinite(rectangle.Width)
            && double.IsFinite(rectangle.Height)
            && rectangle.Width is >= 1 and <= 800
            && rectangle.Height is >= 4 and <= 120
                ? new PhysicalBounds(
                    rectangle.X,
                    rectangle.Y,
                    rectangle.Width,
                    rectangle.Height)
                : null;
    }

    /// <summary>
    /// Element bounds must be finite with positive size; unreadable or empty bounds yield null.
    /// </summary>
    private static PhysicalBounds? ElementBounds(AutomationElement element)
    {
        try
        {
            var rectangle = element.Current.BoundingRectangle;
            return rectangle.IsEmpty
                || !double.IsFinite(rectangle.X)
                || !double.IsFinite(rectangle.Y)
                || !double.IsFinite(rectangle.Width)
                || !double.IsFinite(rectangle.Height)
                || rectangle.Width <= 0
                || rectangle.Height <= 0
                    ? null
                    : new PhysicalBounds(
                        rectangle.X,
                        rectangle.Y,
                        rectangle.Width,
                        rectangle.Height);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Converts the window rectangle to position and size, or null when it is degenerate or the
    /// call fails.
    /// </summary>
    private static PhysicalBounds? WindowBounds(IntPtr foreground)
    {
        if (!NativeMethods.GetWindowRect(foreground, out var rectangle)
            || rectangle.Right <= rectangle.Left
            || rectangle.Bottom <= rectangle.Top)
        {
            return null;
        }
        return new PhysicalBounds(
            rectangle.Left,
            rectangle.Top,
            rectangle.Right - rectangle.Left,
            rectangle.Bottom - rectangle.Top);
    }

    /// <summary>
    /// The caret must be finite, with width in (0, 64] and height in (0, 256]. It is tested against
    /// the field bounds, or the window when no field is given. The horizontal midpoint adds at most
    /// half a pixel. For example, a caret at (100, 200) sized 2×18 in carrier (90, 190, 300, 40)
    /// has midpoint (100.5, 209), inside with the 4-pixel tolerance.
    /// </summary>
    internal static bool CaretGeometryWithinCarrier(
        PhysicalBounds caret,
        PhysicalBounds? field,
        PhysicalBounds? window)
    {
        if (!double.IsFinite(caret.X)
            || !double.IsFinite(caret.Y)
            || !double.IsFinite(caret.Width)
            || !double.IsFinite(caret.Height)
            || caret.Width is <= 0 or > 64
            || caret.Height is <= 0 or > 256)
        {
            return false;
        }
        var carrier = field ?? window;
        if (carrier is null
            || !double.IsFinite(carrier.X)
            || !double.IsFinite(carrier.Y)
            || !double.IsFinite(carrier.Width)
            || !double.IsFinite(carrier.Height)
            || carrier.Width <= 0
            || carrier.Height <= 0)
        {
            return false;
        }
        const double tolerance = 4;
        var midpointX = caret.X + Math.Min(1, caret.Width) / 2;
        var midpointY = caret.Y + caret.Height / 2;
        return midpointX >= carrier.X - tolerance
            && midpointX <= carrier.X + carrier.Width + tolerance
            && midpointY >= carrier.Y - tolerance
            && midpointY <= carrier.Y + carrier.Height + tolerance;
    }

    // Native caret geometry is preferred whenever it is finite, non-empty,
    // and geometrically within the foreground window rectangle.
    internal static PhysicalBounds? PreferWin32CaretGeometry(
        PhysicalBounds? nativeCaret,
        PhysicalBounds? windowBounds)
        => nativeCaret is not null
            && CaretGeometryWithinCarrier(nativeCaret, null, windowBounds)
                ? nativeCaret
                : null;

    /// <summary>
    /// The Win32 caret counts only for an exact native edit focus known to be writable and
    /// non-password; an unknown flag excludes it.
    /// </summary>
    internal static bool Win32CaretTierEligible(
        bool exactNativeEditFocus,
        bool? isReadOnly,
        bool? isPassword)
        => exactNativeEditFocus
            && isReadOnly is false
            && isPassword is false;

    /// <summary>
    /// Runtime id integers are joined with dots, or "unknown" when UIA throws.
    /// </summary>
    private static string RuntimeId(AutomationElement element)
    {
        try
        {
            return string.Join('.', element.GetRuntimeId());
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Order decides ties. A Document control type wins, then a RichEdit class prefix, then the
    /// exact class "Edit", then any Edit control type. For example, class "RichEdit20W" with
    /// ControlType.Edit gives RICH_EDIT, not EDIT.
    /// </summary>
    internal static string ControlKind(string controlType, string className)
    {
        if (controlType.Contains("Document", StringComparison.OrdinalIgnoreCase)) return "DOCUMENT";
        if (className.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase)) return "RICH_EDIT";
        if (className.Equals("Edit", StringComparison.OrdinalIgnoreCase)) return "WIN32_EDIT";
        if (controlType.Contains("Edit", StringComparison.OrdinalIgnoreCase)) return "EDIT";
        return "UNKNOWN";
    }

    // Field-specific identity phrases are authoritative over broad control
    // matches such as "password manager targets" in an otherwise ordinary body.
    internal static string SensitivePurpose(string evidence)
    {
        // One-time-code phrases are tested first, because "one time password" would otherwise be
        // caught by the plain "password" check below.
        if (ContainsAny(evidence, "one time password", "one-time password",
            "verification code", "security code", "otp", "passcode"))
        {
            return "OTP";
        }
        if (ContainsAny(evidence, "credit card", "card number", "payment", "cvv", "cvc"))
        {
            return "PAYMENT";
        }
        // "pin" must be a whole token, so words that merely contain those letters do not make a
        // field a credential.
        if (ContainsAny(evidence, "password", "passwd", "credential",
            "authentication", "secret") || ContainsToken(evidence, "pin"))
        {
            return "CREDENTIAL";
        }
        return "NONE";
    }

    /// <summary>
    /// The first matching group wins, in the order listed. For example, "search address" is SEARCH,
    /// not URL. Without a match, documents and rich edits are bodies and everything else is
    /// ordinary text.
    /// </summary>
    internal static string FieldPurpose(string evidence, string controlKind)
    {
        if (ContainsAny(evidence, "recipient", "to:", "cc:", "bcc:")) return "RECIPIENT";
        if (ContainsAny(evidence, "subject")) return "SUBJECT";
        if (ContainsAny(evidence, "search", "find")) return "SEARCH";
        if (ContainsAny(evidence, "address", "url")) return "URL";
        if (ContainsAny(evidence, "command", "terminal", "console")) return "COMMAND";
        if (ContainsAny(evidence, "code editor", "source code")) return "CODE";
        if (ContainsAny(evidence, "message", "compose", "email body", "comment", "reply")) return "MESSAGE_BODY";
        if (ContainsAny(evidence, "title")) return "TITLE";
        return controlKind is "DOCUMENT" or "RICH_EDIT" ? "DOCUMENT_BODY" : "ORDINARY_TEXT";
    }

    /// <summary>
    /// The purpose decides first, and a Scintilla class makes an otherwise unclassified field
    /// technical. The remaining short-field purposes are MIXED.
    /// </summary>
    internal static string FieldMode(string purpose, string controlKind, string className)
    {
        if (purpose is "CODE" or "COMMAND" or "URL") return "TECHNICAL";
        if (purpose is "MESSAGE_BODY" or "DOCUMENT_BODY" || controlKind == "RICH_EDIT") return "PROSE";
        if (className.Contains("Scintilla", StringComparison.OrdinalIgnoreCase)) return "TECHNICAL";
        return purpose is "RECIPIENT" or "SUBJECT" or "SEARCH" or "TITLE" ? "MIXED" : "ORDINARY";
    }

    /// <summary>
    /// Maps an LCID to a culture name such as 1033 to "en-US"; zero, negative or unknown ids give
    /// "UNKNOWN".
    /// </summary>
    internal static string LanguageHint(int culture)
    {
        if (culture <= 0) return "UNKNOWN";
        try { return CultureInfo.GetCultureInfo(culture).Name; }
        catch (CultureNotFoundException) { return "UNKNOWN"; }
    }

    /// <summary>
    /// Substring match, case-insensitive, so a needle also matches inside longer words.
    /// </summary>
    private static bool ContainsAny(string value, params string[] needles)
        => needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Splits on every distinct non-alphanumeric character present in the value, then looks for an
    /// exact token. For example, "enter pin␟edit" splits into "enter", "pin" and "edit".
    /// </summary>
    private static bool ContainsToken(string value, string token)
        => value.Split(value.Where(character => !char.IsLetterOrDigit(character))
            .Distinct()
            .ToArray(), StringSplitOptions.RemoveEmptyEntries)
            .Contains(token, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The lowercased process name with every character other than letters, digits, '-', '.' and
    /// '_' turned into '-', cut to 96 characters. An exception or a blank result falls back to
    /// "process-{pid}".
    /// </summary>
    internal static string ApplicationId(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            var raw = process.ProcessName.ToLowerInvariant();
            // Starts an icon lookup keyed by the raw lowercased name without waiting for it, so
            // the id below does not depend on the icon.
            ApplicationIconCache.Shared.GetAsync(raw);
            var normalized = new string(raw.Select(character =>
                char.IsLetterOrDigit(character) || character is '-' or '.' or '_'
                    ? character
                    : '-').ToArray());
            return string.IsNullOrWhiteSpace(normalized)
                ? $"process-{processId}"
                : normalized[..Math.Min(96, normalized.Length)];
        }
        catch { return $"process-{processId}"; }
    }

    /// <summary>
    /// The first 24 hex digits (96 bits) of the SHA-256 of the UTF-8 bytes.
    /// </summary>
    private static string Digest(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..24];

    /// <summary>
    /// Returns the fallback on any exception, so callers cannot tell a failed read from a real
    /// fallback-equal value.
    /// </summary>
    private static T Safe<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch { return fallback; }
    }

    /// <summary>
    /// Reports whether the read succeeded, so callers can treat an unreadable flag differently from
    /// a false one.
    /// </summary>
    private static bool Try<T>(Func<T> read, out T value)
    {
        try { value = read(); return true; }
        catch { value = default!; return false; }
    }
}
