using System;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using WinClipboard = System.Windows.Clipboard;
using WinFlowDirection = System.Windows.FlowDirection;
using WinFontFamily = System.Windows.Media.FontFamily;
using WinFontStyle = System.Windows.FontStyle;
using WinFontStyles = System.Windows.FontStyles;
using WinFontWeight = System.Windows.FontWeight;
using WinFontWeights = System.Windows.FontWeights;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using WinSize = System.Windows.Size;
using WinBrush = System.Windows.Media.Brush;
using WinCursor = System.Windows.Input.Cursor;
using WinCursors = System.Windows.Input.Cursors;
using WinMessageBox = System.Windows.MessageBox;
using WinApplication = System.Windows.Application;
using WinButton = System.Windows.Controls.Button;
using WinClipboardLegacy = System.Windows.Forms.Clipboard;
using WinColor = System.Drawing.Color;
using WinGridLength = System.Windows.GridLength;
using WinHorizontalAlignment = System.Windows.HorizontalAlignment;
using WinKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WinListBox = System.Windows.Controls.ListBox;
using WinMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WinOrientation = System.Windows.Controls.Orientation;
using WinScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WinSystemColors = System.Windows.SystemColors;
using WinTextAlignment = System.Windows.TextAlignment;
using WinTextBox = System.Windows.Controls.TextBox;
using WinTextWrapping = System.Windows.TextWrapping;
using WinThickness = System.Windows.Thickness;
using WinVerticalAlignment = System.Windows.VerticalAlignment;
using WinVisibility = System.Windows.Visibility;
using WinWindow = System.Windows.Window;
using WinWindowStartupLocation = System.Windows.WindowStartupLocation;
using WinWindowStyle = System.Windows.WindowStyle;

namespace Galdeto.IntelliSense.Host;

internal sealed partial class UniversalWritingCoordinator : IDisposable
{
    internal readonly partial record struct CaretPopupPlacement : IEquatable<CaretPopupPlacement>;

    /// <summary>
    /// Evidence about one field, tied to the keyboard epoch it was gathered in. As a positional
    /// record it compares by value across all three members, so the same evidence recorded under a
    /// different epoch or field id counts as a different state.
    /// </summary>
    internal sealed record KeyboardFieldEvidenceState(
        string EpochId,
        string FieldId,
        FieldExpectationEvidence Evidence);

    /// <summary>
    /// A pending clipboard commit for a keyboard target, used when a suggestion is accepted into
    /// the field. Successor is nullable, so readers must handle a commit without a successor
    /// handoff. Records are immutable, so changing any member means creating a new commit.
    /// </summary>
    private sealed record KeyboardClipboardCommit(
        KeyboardEpochTarget Target,
        string Projection,
        CachedSuccessorHandoff? Successor,
        long StartedAt);
}
