/*
 * Declares nested immutable records that hold a window's state as plain values. One maps a visible
 * slice onto a longer list; the others capture row text, font weights, brushes, visibility flags
 * and layout measurements. Because they are records, two instances with equal members compare
 * equal.
 */
using System.Windows;
using Brush = System.Windows.Media.Brush;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class SuggestionOverlay : Window
{
    internal sealed record ViewportProjection(int Start, int Count, int SelectedOffset, int Total)
    {
        /// <summary>
        /// End is exclusive: with Start 5 and Count 3 it is 8, so the visible rows are indexes 5, 6
        /// and 7.
        /// </summary>
        internal int End => Start + Count;
    }

    internal sealed record RowVisualStateForSelfTest(
        string Text,
        FontWeight FontWeight,
        Brush Foreground,
        Brush Background,
        Brush RailBackground,
        string SuccessorText,
        FontWeight SuccessorFontWeight,
        Brush SuccessorForeground);

    /// <summary>
    /// Record equality compares Rows with the list's own Equals, which for ordinary lists is
    /// reference equality rather than element by element.
    /// </summary>
    internal sealed record HoldVisualStateForSelfTest(
        IReadOnlyList<RowVisualStateForSelfTest> Rows,
        string CountText,
        string NavigationText,
        Visibility FooterVisibility);

    internal sealed record SuccessorLaneVisualStateForSelfTest(
        bool Active,
        string LaneId,
        int AcceptedCount,
        string ActionableSuggestionId,
        IReadOnlyList<string> SegmentTexts,
        IReadOnlyList<bool> AcceptedSegments,
        string TerminalMarker,
        IReadOnlyList<SuccessorLaneDisplayBreak> DisplayBreaks,
        double VerticalOffset,
        double ViewportHeight,
        double ExtentHeight);

    internal sealed partial record RecallSourceVisualStateForSelfTest
    {
        /// <summary>
        /// This record uses init properties with defaults instead of positional parameters, so a
        /// snapshot can set only some members. Unset strings read as empty and unset lists as empty
        /// instead of null.
        /// </summary>
        internal string LaneId { get; init; } = "";
        internal string CommittedParagraph { get; init; } = "";
        internal bool PreviousParagraphButtonEnabled { get; init; }
        internal IReadOnlyList<bool> AcceptedSegments { get; init; } = [];
        internal IReadOnlyList<bool> TerseSegments { get; init; } = [];
        internal IReadOnlyList<string> GapTexts { get; init; } = [];
        internal int ChoiceCount { get; init; }
        internal string CountText { get; init; } = "";
        internal string EmptyText { get; init; } = "";
        internal bool FrameVisible { get; init; }
        internal bool LaneVisible { get; init; }
        internal bool SourceTextVisible { get; init; }
        internal IReadOnlyList<Rect> HairlineRects { get; init; } = [];
        internal IReadOnlyList<double> GlyphLeftEdges { get; init; } = [];
        internal double MarkerLeftEdge { get; init; }
        internal bool ChoicesVisible { get; init; }
        internal bool FooterVisible { get; init; }
        internal bool FrameOverlapsEditor { get; init; }
        internal bool FeedbackVisible { get; init; }
        internal bool CommandFooterVisible { get; init; }
    }
}
