/*
 * Declares the host's internal enumerations for results, modes, phases and boundaries. Every
 * member has an explicit value, and a field of any of these types that is left unset reads as its
 * zero member.
 */
namespace Galdeto.IntelliSense.Host
{
    internal enum ContentFreeHealthSaveResult
    {
        Cancelled = 0,
        Saved = 1,
        Failed = 2
    }

    internal enum FocusedUiaEventMode
    {
        Disabled = 0,
        WakeReadOnly = 1
    }

    internal enum KeyboardEpochPhase
    {
        NoEpoch = 0,
        Provisional = 1,
        Grounded = 2,
        AwaitingReground = 3,
        ExactGroundRequested = 4,
        ExactGroundReady = 5
    }

    /// <summary>
    /// Unlike the other enums, these members are upper-case; UNKNOWN holds zero, so an unset value
    /// reads as UNKNOWN.
    /// </summary>
    internal enum KeyboardExactLeftBoundary
    {
        UNKNOWN = 0,
        DOCUMENT_START = 1,
        SPACE = 2,
        LINE = 3,
        PERIOD = 4,
        SENTENCE = 5,
        CLAUSE = 6,
        OTHER = 7
    }

    internal enum KeyboardTailAppendResult
    {
        Appended = 0,
        Rebased = 1,
        OversizedTextElement = 2
    }

    internal enum MsaaCapabilityProbeDisposition
    {
        Completed = 0,
        TimedOut = 1,
        Busy = 2
    }

    internal enum NativeEditReplacementStatus
    {
        Unavailable = 0,
        Applied = 1,
        Transformed = 2,
        AttemptedUnverified = 3
    }

    internal enum RecallSeparatorAuthority
    {
        SourceExact = 0,
        GeometryReconstructed = 1
    }

    /// <summary>
    /// Limit is 1 here but 2 in SuccessorPassageTermination, so casting one type to the other by
    /// number does not keep the member name.
    /// </summary>
    internal enum RecallSourceTermination
    {
        End = 0,
        Limit = 1
    }

    internal enum SuccessorLaneDisplayBreak
    {
        None = 0,
        Line = 1,
        Paragraph = 2
    }

    internal enum SuccessorLaneEnding
    {
        End = 0,
        Divergence = 1,
        More = 2,
        Selected = 3,
        Exhausted = 4,
        ExcerptComplete = 5,
        /// <summary>
        /// None is 6 rather than 0, so an unset SuccessorLaneEnding reads as End.
        /// </summary>
        None = 6
    }

    internal enum SuccessorPassageTermination
    {
        End = 0,
        Divergence = 1,
        Limit = 2
    }

    /// <summary>
    /// Three names share value 0, so a switch may list only one of them, and ToString may return
    /// any of them.
    /// </summary>
    internal enum SuggestionPresentationMode
    {
        CaretPopup = 0,
        PhoneStrip = 1,
        /// <summary>
        /// Caret and CaretHint name the caret popup mode; they share its value.
        /// </summary>
        Caret = CaretPopup,
        CaretHint = CaretPopup
    }

    internal enum WritingInsertionMode
    {
        Unicode = 0,
        Clipboard = 1
    }
}
