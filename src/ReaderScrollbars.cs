namespace Galdeto.IntelliSense.Host;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

/// <summary>
/// The reader's vertical scrollbar is a 9-pixel overlay bar: a rounded neutral thumb on a
/// transparent track, no arrow buttons. Clicking the track pages. High contrast keeps the system
/// scrollbar, whose width RecallTextReader then reserves instead.
/// </summary>
internal static class ReaderScrollbars
{
    private const double Width = 9;

    private static readonly Style ThinVertical = (Style)XamlReader.Parse($$"""
        <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
               xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
               TargetType="ScrollBar">
          <Setter Property="Width" Value="{{Width}}" />
          <Setter Property="MinWidth" Value="{{Width}}" />
          <Setter Property="Background" Value="Transparent" />
          <Setter Property="Focusable" Value="False" />
          <Setter Property="Template">
            <Setter.Value>
              <ControlTemplate TargetType="ScrollBar">
                <Grid Background="{TemplateBinding Background}">
                  <Track x:Name="PART_Track" IsDirectionReversed="True">
                    <Track.DecreaseRepeatButton>
                      <RepeatButton Command="ScrollBar.PageUpCommand" Focusable="False" Opacity="0" />
                    </Track.DecreaseRepeatButton>
                    <Track.IncreaseRepeatButton>
                      <RepeatButton Command="ScrollBar.PageDownCommand" Focusable="False" Opacity="0" />
                    </Track.IncreaseRepeatButton>
                    <Track.Thumb>
                      <Thumb Focusable="False">
                        <Thumb.Template>
                          <ControlTemplate TargetType="Thumb">
                            <Border x:Name="Bar" Margin="2,2" CornerRadius="2.5" Background="#8C8A8F98" />
                            <ControlTemplate.Triggers>
                              <Trigger Property="IsMouseOver" Value="True">
                                <Setter TargetName="Bar" Property="Background" Value="#C88A8F98" />
                              </Trigger>
                              <Trigger Property="IsDragging" Value="True">
                                <Setter TargetName="Bar" Property="Background" Value="#E68A8F98" />
                              </Trigger>
                            </ControlTemplate.Triggers>
                          </ControlTemplate>
                        </Thumb.Template>
                      </Thumb>
                    </Track.Thumb>
                  </Track>
                </Grid>
              </ControlTemplate>
            </Setter.Value>
          </Setter>
        </Style>
        """);

    /// <summary>
    /// The choice is made each time the reader loads, so a reader shown after a switch into or out
    /// of high contrast gets the matching bar.
    /// </summary>
    internal static void Install(ScrollViewer viewer)
    {
        viewer.Loaded += (_, _) =>
        {
            viewer.ApplyTemplate();
            if (viewer.Template?.FindName("PART_VerticalScrollBar", viewer) is ScrollBar bar)
            {
                bar.Style = SystemParameters.HighContrast ? null : ThinVertical;
            }
        };
    }
}
