/*
 * Supports hub windows: Attach wires a window's events so it is sized to its monitor's work area,
 * follows the system high-contrast setting and passes mouse-wheel scrolling from nested scroll
 * viewers to an outer one. High contrast is applied by walking the visual and logical trees and
 * overriding brushes, while a per-window snapshot records each property's prior value so that
 * turning it off restores the earlier look. The same class builds browser URLs limited to a fixed
 * set of page paths on one host and opens them. It also runs a short fade-in and raises
 * live-region automation events.
 */
namespace Galdeto.IntelliSense.Host;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

internal static partial class IntellisenseHubWindowSupport
{
    internal const string GaldetoWebsiteOrigin = "https://vendor.example";
    /// <summary>
    /// Page paths that may be opened; ordinal comparison means spelling and case must match
    /// exactly, so "/Support" is rejected.
    /// </summary>
    private static readonly HashSet<string> PinnedWebsitePaths = new(StringComparer.Ordinal)
    {
        "/account",
        "/beta",
        "/trial",
        "/releases",
        "/download",
        "/practice",
        "/practice/installed",
        "/support",
    };
    /// <summary>
    /// Keyed weakly by window, so a snapshot never keeps its window alive and is dropped together
    /// with it.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, HighContrastSnapshot>
        HighContrastSnapshots = new();

    private sealed class HighContrastSnapshot
    {
        /// <summary>
        /// True from enabling until the next disabling; disabling does nothing while it is false.
        /// </summary>
        internal bool Applied;
        /// <summary>
        /// Holds each touched element's properties with the values they had before the first
        /// override; later overrides of the same property do not replace the entry.
        /// </summary>
        internal readonly Dictionary<DependencyObject, Dictionary<DependencyProperty, PropertyValueSnapshot>> Values = new();
    }

    /// <summary>
    /// LocalValue is null when no local value existed; WasExpression marks a binding- or
    /// resource-driven value, which restore invalidates instead of writing back.
    /// </summary>
    private readonly record struct PropertyValueSnapshot(
        object? LocalValue,
        bool HadLocalValue,
        bool WasExpression);

    internal static void FadeIn(UIElement element)
    {
        // With animations turned off or high contrast on, the element keeps its current opacity.
        if (!SystemParameters.ClientAreaAnimation || SystemParameters.HighContrast)
        {
            return;
        }

        // FillBehavior.Stop removes the animation once it ends, so opacity falls back to its base
        // value instead of being held at 1 by the animation.
        element.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(
                0.65,
                1,
                TimeSpan.FromMilliseconds(120))
            {
                FillBehavior = FillBehavior.Stop,
            });
    }

    /// <summary>
    /// Must run before the window's handle is created, or the SourceInitialized sizing and visuals
    /// pass is missed for the first show.
    /// </summary>
    internal static void Attach(
        Window window,
        double designMinimumWidth,
        double designMinimumHeight)
    {
        // Reacts only to the HighContrast property; Send priority runs the update ahead of other
        // queued work on the window's dispatcher.
        PropertyChangedEventHandler systemParametersChanged = (_, eventArgs) =>
        {
            if (eventArgs.PropertyName != nameof(SystemParameters.HighContrast))
            {
                return;
            }

            _ = window.Dispatcher.BeginInvoke(
                new Action(() => ApplySystemVisuals(window)),
                System.Windows.Threading.DispatcherPriority.Send);
        };
        // The window handle first exists here, and both the work-area fit and the title-bar call
        // read it.
        window.SourceInitialized += (_, _) =>
        {
            FitToCurrentWorkArea(window, designMinimumWidth, designMinimumHeight);
            ApplySystemVisuals(window);
        };
        // Runs again after templates are built, so the high-contrast walk reaches template parts
        // that did not exist at SourceInitialized.
        window.Loaded += (_, _) => ApplySystemVisuals(window);
        // A move to another monitor or a DPI change alters the work area in device-independent
        // units, so the limits are recomputed.
        window.LocationChanged += (_, _) => FitToCurrentWorkArea(
            window,
            designMinimumWidth,
            designMinimumHeight);
        window.DpiChanged += (_, _) => FitToCurrentWorkArea(
            window,
            designMinimumWidth,
            designMinimumHeight);
        // Handlers on the window catch Checked and Unchecked bubbling from any descendant toggle,
        // whose highlight colours depend on its checked state.
        window.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(
            (_, _) => RefreshHighContrast(window)));
        window.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(
            (_, _) => RefreshHighContrast(window)));
        // The tunnelling preview event runs before the inner ScrollViewer handles the wheel.
        window.PreviewMouseWheel += (_, eventArgs) =>
            ForwardNestedMouseWheel(eventArgs);
        // The static event would otherwise keep this closure, and with it the window, reachable
        // after close.
        SystemParameters.StaticPropertyChanged += systemParametersChanged;
        window.Closed += (_, _) => SystemParameters.StaticPropertyChanged -=
            systemParametersChanged;
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for an unlisted path. The candidate is used only to
    /// choose the origin; the path-absolute pagePath then replaces its path, query and fragment, so
    /// a same-host candidate ending in "/x?q=1" with "/beta" yields that host's "/beta".
    /// </summary>
    internal static string PinnedGaldetoPageUrl(string candidate, string pagePath)
    {
        if (!PinnedWebsitePaths.Contains(pagePath))
        {
            throw new ArgumentOutOfRangeException(nameof(pagePath));
        }

        var origin = new Uri(
            GaldetoWebsiteOrigin,
            UriKind.Absolute);
        // Plain http, a non-default port, embedded credentials or any other host all fall back to
        // the fixed origin.
        if (Uri.TryCreate(
                candidate,
                UriKind.Absolute,
                out var requestedOrigin) &&
            requestedOrigin.Scheme == Uri.UriSchemeHttps &&
            requestedOrigin.IsDefaultPort &&
            string.IsNullOrEmpty(requestedOrigin.UserInfo) &&
            requestedOrigin.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase))
        {
            origin = requestedOrigin;
        }

        return new Uri(origin, pagePath).AbsoluteUri;
    }

    /// <summary>
    /// Also returns false, rather than throwing, when pagePath is not in the allow-list, since that
    /// exception is raised inside the try.
    /// </summary>
    internal static bool OpenPinnedGaldetoPage(string candidate, string pagePath)
    {
        try
        {
            _ = Process.Start(new ProcessStartInfo(
                    PinnedGaldetoPageUrl(candidate, pagePath))
            {
                UseShellExecute = true,
            });
            return true;
        }
        catch
        {
            // Renderer buttons must not fail because the default browser is unavailable.
            return false;
        }
    }

    /// <summary>
    /// Converts the monitor's working area from device pixels to DIPs. Example: 2560×1400 at 200%
    /// scaling gives 1280×700; with design minimums 900×800 the window gets MinWidth 900, MinHeight
    /// 700 and maximums of 1280×700.
    /// </summary>
    internal static void FitToCurrentWorkArea(
        Window window,
        double designMinimumWidth,
        double designMinimumHeight)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Before the handle exists, or once it is gone, nothing can be measured, so the limits are
        // left unchanged.
        if (handle == nint.Zero)
        {
            return;
        }

        var source = HwndSource.FromHwnd(handle);
        if (source?.CompositionTarget == null)
        {
            return;
        }

        var screen = System.Windows.Forms.Screen.FromHandle(handle);
        var deviceToDesign = source.CompositionTarget.TransformFromDevice;
        var workingArea = deviceToDesign.Transform(new System.Windows.Vector(
            screen.WorkingArea.Width,
            screen.WorkingArea.Height));
        // A non-finite or non-positive size would produce unusable limits, so the current ones are
        // kept.
        if (!double.IsFinite(workingArea.X) ||
            !double.IsFinite(workingArea.Y) ||
            workingArea.X <= 0 ||
            workingArea.Y <= 0)
        {
            return;
        }

        // Caps from the previous monitor are lifted first so that the new minimums are applied
        // while no old cap is in place.
        window.MaxWidth = double.PositiveInfinity;
        window.MaxHeight = double.PositiveInfinity;
        // Minimums are clamped to the work area so they never exceed the maximums set below.
        window.MinWidth = Math.Min(designMinimumWidth, workingArea.X);
        window.MinHeight = Math.Min(designMinimumHeight, workingArea.Y);
        window.MaxWidth = workingArea.X;
        window.MaxHeight = workingArea.Y;
        // Maximized and minimized windows keep their restore size. For an auto-sized window Width
        // is NaN, and Math.Min returns NaN, so it stays auto-sized.
        if (window.WindowState == WindowState.Normal)
        {
            window.Width = Math.Min(window.Width, workingArea.X);
            window.Height = Math.Min(window.Height, workingArea.Y);
        }
    }

    /// <summary>
    /// Background priority lets the toggle finish its own state and template updates before the
    /// walk recolours it.
    /// </summary>
    internal static void RefreshHighContrast(Window window)
    {
        if (!SystemParameters.HighContrast)
        {
            return;
        }

        _ = window.Dispatcher.BeginInvoke(
            new Action(() => ApplySystemVisuals(window)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void ApplySystemVisuals(Window window)
    {
        // The flag passed is true only when high contrast is off.
        NativeMethods.ApplyImmersiveDarkMode(
            new WindowInteropHelper(window).Handle,
            !SystemParameters.HighContrast);
        ApplyHighContrast(window, SystemParameters.HighContrast);
    }

    internal static void ApplyHighContrastForSelfTest(
        Window window,
        bool enabled) => ApplyHighContrast(window, enabled);

    /// <summary>
    /// Uses TryGetValue, so the check never creates a snapshot for a window that has none.
    /// </summary>
    internal static bool HighContrastAppliedForSelfTest(Window window) =>
        HighContrastSnapshots.TryGetValue(window, out var snapshot) &&
        snapshot.Applied;

    /// <summary>
    /// Enabling may repeat: each call walks the tree again, recording only properties not yet
    /// recorded, so the originals from the first pass survive.
    /// </summary>
    private static void ApplyHighContrast(Window window, bool enabled)
    {
        var snapshot = HighContrastSnapshots.GetOrCreateValue(window);
        if (!enabled)
        {
            if (!snapshot.Applied)
            {
                return;
            }

            foreach (var (element, properties) in snapshot.Values)
            {
                foreach (var (property, value) in properties)
                {
                    // Plain local values are written back; unset or expression-driven properties
                    // are invalidated so the SetCurrentValue override gives way to styles,
                    // bindings or defaults.
                    if (value.HadLocalValue && !value.WasExpression)
                    {
                        element.SetValue(property, value.LocalValue);
                    }
                    else
                    {
                        element.InvalidateProperty(property);
                    }
                }
            }
            snapshot.Values.Clear();
            snapshot.Applied = false;
            return;
        }

        // Marked applied before the walk so a later disable restores whatever the walk recorded.
        snapshot.Applied = true;
        ApplyHighContrastElement(
            window,
            snapshot,
            new HashSet<DependencyObject>(System.Collections.Generic.ReferenceEqualityComparer.Instance));
    }

    private static void ApplyHighContrastElement(
        DependencyObject element,
        HighContrastSnapshot snapshot,
        HashSet<DependencyObject> visited)
    {
        if (!visited.Add(element))
        {
            return;
        }

        if (element is Window window)
        {
            RememberAndSet(window, Control.BackgroundProperty, SystemColors.WindowBrush, snapshot);
            RememberAndSet(window, Control.ForegroundProperty, SystemColors.WindowTextBrush, snapshot);
        }
        else if (element is Border border)
        {
            // Because parents are processed before children, a templated control usually already
            // carries its high-contrast brushes when its Border is reached. Without a host, a
            // visible background becomes ControlBrush and an invisible one WindowBrush.
            var host = border.TemplatedParent as Control;
            var background = host?.Background;
            background ??= HasVisibleBrush(border.Background)
                ? SystemColors.ControlBrush
                : SystemColors.WindowBrush;
            RememberAndSet(border, Border.BackgroundProperty, background, snapshot);
            RememberAndSet(
                border,
                Border.BorderBrushProperty,
                host?.BorderBrush ?? SystemColors.WindowTextBrush,
                snapshot);
        }
        else if (element is Panel panel && HasVisibleBrush(panel.Background))
        {
            RememberAndSet(
                panel,
                Panel.BackgroundProperty,
                SystemColors.WindowBrush,
                snapshot);
        }

        // Checked toggles and default buttons use highlight colours; disabled text is grey
        // regardless. Example: a disabled checked toggle gets HighlightBrush behind GrayTextBrush.
        if (element is Control control && element is not Window)
        {
            var active = control is ToggleButton { IsChecked: true } ||
                control is Button { IsDefault: true };
            var background = active
                ? SystemColors.HighlightBrush
                : SystemColors.ControlBrush;
            var foreground = !control.IsEnabled
                ? SystemColors.GrayTextBrush
                : active
                    ? SystemColors.HighlightTextBrush
                    : SystemColors.ControlTextBrush;
            RememberAndSet(control, Control.BackgroundProperty, background, snapshot);
            RememberAndSet(control, Control.ForegroundProperty, foreground, snapshot);
            RememberAndSet(
                control,
                Control.BorderBrushProperty,
                SystemColors.WindowTextBrush,
                snapshot);
        }
        else if (element is TextBlock textBlock)
        {
            // Takes the nearest enclosing control's foreground, already overridden earlier in the
            // walk.
            var owner = FindVisualAncestor<Control>(textBlock);
            RememberAndSet(
                textBlock,
                TextBlock.ForegroundProperty,
                owner?.Foreground ?? SystemColors.WindowTextBrush,
                snapshot);
        }

        if (element is Shape shape)
        {
            // Shapes that ignore hit testing are collapsed; the others are recoloured only in the
            // fill or stroke they already had, so an outline-only icon stays unfilled.
            if (!shape.IsHitTestVisible)
            {
                RememberAndSet(
                    shape,
                    UIElement.VisibilityProperty,
                    Visibility.Collapsed,
                    snapshot);
            }
            else
            {
                var iconForeground = FindVisualAncestor<Control>(shape)?.Foreground
                    ?? SystemColors.WindowTextBrush;
                if (shape.Fill != null)
                {
                    RememberAndSet(
                        shape,
                        Shape.FillProperty,
                        iconForeground,
                        snapshot);
                }
                if (shape.Stroke != null)
                {
                    RememberAndSet(
                        shape,
                        Shape.StrokeProperty,
                        iconForeground,
                        snapshot);
                }
            }
        }

        var children = 0;
        try
        {
            children = VisualTreeHelper.GetChildrenCount(element);
        }
        catch (System.InvalidOperationException)
        {
            // A pending storyboard snapshot may not be visual-tree attached
            // yet; continue through the stable logical tree below.
        }
        for (var index = 0; index < children; index++)
        {
            ApplyHighContrastElement(
                VisualTreeHelper.GetChild(element, index),
                snapshot,
                visited);
        }
        // The logical pass reaches elements that have a logical parent but are not in the visual
        // tree; non-element children such as strings are skipped.
        foreach (var child in LogicalTreeHelper.GetChildren(element))
        {
            if (child is DependencyObject dependency)
            {
                ApplyHighContrastElement(dependency, snapshot, visited);
            }
        }
    }

    /// <summary>
    /// SetCurrentValue changes the effective value while leaving any binding or local value in
    /// place, which is why restore can simply invalidate expression-driven properties.
    /// </summary>
    private static void RememberAndSet(
        DependencyObject element,
        DependencyProperty property,
        object value,
        HighContrastSnapshot snapshot)
    {
        if (!snapshot.Values.TryGetValue(element, out var values))
        {
            values = new Dictionary<DependencyProperty, PropertyValueSnapshot>();
            snapshot.Values[element] = values;
        }

        // Only the first override of a property records its value, so repeated passes never
        // capture a high-contrast brush as the original.
        if (!values.ContainsKey(property))
        {
            var localValue = element.ReadLocalValue(property);
            var hadLocalValue = localValue != DependencyProperty.UnsetValue;
            var source = DependencyPropertyHelper.GetValueSource(element, property);
            values[property] = new PropertyValueSnapshot(
                hadLocalValue ? localValue : null,
                hadLocalValue,
                source.IsExpression);
        }

        element.SetCurrentValue(property, value);
    }

    /// <summary>
    /// The outer search starts above the inner viewer because FindVisualAncestor also matches the
    /// element it starts from. Marking the event handled keeps the inner viewer from also acting on
    /// it.
    /// </summary>
    private static void ForwardNestedMouseWheel(MouseWheelEventArgs eventArgs)
    {
        if (eventArgs.Handled ||
            eventArgs.OriginalSource is not DependencyObject source)
        {
            return;
        }

        var innerScrollViewer = FindVisualAncestor<ScrollViewer>(source);
        if (innerScrollViewer == null)
        {
            return;
        }

        var outerVisual = VisualTreeHelper.GetParent(innerScrollViewer);
        var outerScrollViewer = outerVisual == null
            ? null
            : FindVisualAncestor<ScrollViewer>(outerVisual);
        if (outerScrollViewer != null && ForwardNestedWheel(
            innerScrollViewer,
            outerScrollViewer,
            eventArgs.Delta))
        {
            eventArgs.Handled = true;
        }
    }

    internal static bool ForwardNestedWheel(
        ScrollViewer inner,
        ScrollViewer outer,
        int delta)
    {
        if (delta == 0 || outer.ScrollableHeight <= 0)
        {
            return false;
        }

        // Positive delta means scrolling up. An inner viewer with nothing to scroll counts as at
        // both edges, so the wheel always passes outward.
        var innerAtEdge = delta > 0
            ? inner.VerticalOffset <= 0.5
            : inner.VerticalOffset >= inner.ScrollableHeight - 0.5;
        if (!innerAtEdge)
        {
            return false;
        }

        // Example: delta -120 at outer offset 100 with ScrollableHeight 300 gives step 120 and
        // offset 220; delta 30 gives step 48 and offset 52.
        var step = Math.Max(48, Math.Abs(delta));
        var requested = Math.Clamp(
            outer.VerticalOffset - (Math.Sign(delta) * step),
            0,
            outer.ScrollableHeight);
        // At the outer limit, such as offset 0 while scrolling up, the clamped target equals the
        // current offset, so the event stays unhandled.
        if (Math.Abs(requested - outer.VerticalOffset) < 0.5)
        {
            return false;
        }

        outer.ScrollToVerticalOffset(requested);
        return true;
    }

    /// <summary>
    /// The search starts at the element itself. Visuals climb the visual tree; content elements
    /// such as a Run, which have no visual parent, climb the logical tree until they reach a visual.
    /// </summary>
    internal static T? FindVisualAncestor<T>(DependencyObject element)
        where T : DependencyObject
    {
        for (DependencyObject? current = element; current != null;
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// A null brush or a solid colour with zero alpha, such as Transparent, counts as invisible;
    /// any non-solid brush counts as visible whatever its content.
    /// </summary>
    private static bool HasVisibleBrush(Brush? brush) =>
        brush is SolidColorBrush { Color.A: > 0 } ||
        (brush != null && brush is not SolidColorBrush);

    internal static void RaiseLiveRegionChanged(FrameworkElement element)
    {
        // Unloaded elements are skipped and raise no event.
        if (!element.IsLoaded)
        {
            return;
        }

        // Reuses the element's existing peer or creates one; if neither exists, no event is
        // raised.
        var peer = UIElementAutomationPeer.FromElement(element)
            ?? UIElementAutomationPeer.CreatePeerForElement(element);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
