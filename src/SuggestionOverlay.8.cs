using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class SuggestionOverlay : Window
{
    internal sealed record ViewportProjection(int Start, int Count, int SelectedOffset, int Total)
    {
        /// <summary>
        /// End is exclusive: Start 3 with Count 5 gives End 8, so the visible rows are 3 through 7.
        /// </summary>
        internal int End => Start + Count;
    }

    /// <summary>
    /// Record equality compares the brush fields by reference, so rows painted with equal but
    /// separately created brushes are unequal.
    /// </summary>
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
    /// Rows compares by list reference, not contents; compare snapshots element by element.
    /// </summary>
    internal sealed record HoldVisualStateForSelfTest(
        IReadOnlyList<RowVisualStateForSelfTest> Rows,
        string CountText,
        string NavigationText,
        Visibility FooterVisibility);

    /// <summary>
    /// The list fields also compare by reference in record equality.
    /// </summary>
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

    internal sealed partial record RecallSourceVisualStateForSelfTest(
        bool Active,
        string LaneId,
        string CommittedParagraph,
        bool PreviousParagraphButtonEnabled,
        IReadOnlyList<string> SegmentTexts,
        IReadOnlyList<bool> AcceptedSegments,
        IReadOnlyList<bool> TerseSegments,
        IReadOnlyList<string> GapTexts,
        int ChoiceCount,
        string CountText,
        string EmptyText,
        bool FrameVisible,
        bool LaneVisible,
        bool SourceTextVisible,
        IReadOnlyList<Rect> HairlineRects,
        IReadOnlyList<double> GlyphLeftEdges,
        double MarkerLeftEdge,
        bool ChoicesVisible,
        bool FooterVisible,
        bool FrameOverlapsEditor,
        bool FeedbackVisible,
        bool CommandFooterVisible);
}
