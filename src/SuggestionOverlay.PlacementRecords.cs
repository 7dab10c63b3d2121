/*
 * Declares immutable record types nested in the SuggestionOverlay window: a snapshot of the
 * recall-source visual state exposed for self-tests, a row type grouping layout blocks, and the
 * inputs to a placement.
 */
using System.Windows;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class SuggestionOverlay : Window
{
    internal sealed partial record RecallSourceVisualStateForSelfTest(
        bool Active,
        string Title,
        string Metadata,
        bool LeadingTruncated,
        IReadOnlyList<string> SegmentTexts,
        IReadOnlyList<bool> SelectedSegments,
        IReadOnlyList<bool> SelectedSeparatorMarkers,
        IReadOnlyList<string> SeparatorDisplayTexts,
        int ReconstructedSeparatorCount,
        string TerminalMarker,
        string Instructions,
        bool CatalogVisible,
        bool SeparateSourceCard,
        bool SpatialLayoutActive,
        IReadOnlyList<Rect> SpatialBlocks,
        IReadOnlyList<double> BodyFontSizes,
        double SourceCardWidth,
        bool SelectionStrong,
        bool EndpointMarked,
        bool SelectionMetricsStable);

    /// <summary>
    /// Pairs a vertical span, from SourceTop to SourceBottom, with a read-only list of layout
    /// blocks.
    /// </summary>
    private sealed record RecallSourceVisualRow(
        double SourceTop,
        double SourceBottom,
        IReadOnlyList<RecallSourceLayoutBlock> Blocks);

    /// <summary>
    /// Bundles a physical anchor, target X, work rectangle, separate X and Y scale factors, an
    /// integer Below and a boolean Above.
    /// </summary>
    private sealed record Placement(
        PhysicalBounds Anchor,
        double TargetX,
        NativeMethods.Rect Work,
        double ScaleX,
        double ScaleY,
        int Below,
        bool Above);
}
