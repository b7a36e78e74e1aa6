/*
 * Shows a full-screen notice that something was blocked, with at most one overlay tracked at a
 * time in a static field. A repeat call updates the subtitle on the open overlay and reactivates
 * it instead of opening another.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace MelvaTo;

public sealed partial class BlockedOverlayWindow : Window
{
    private static BlockedOverlayWindow? _current;

    private BlockedOverlayWindow()
    {
        InitializeComponent();
        AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
    }

    public static void ShowFor(string label)
    {
        var subtitle = string.Format(LocalizedStrings.Get("BlockedOverlay_Subtitle"), label);
        if (_current is not null)
        {
            _current.SubtitleText.Text = subtitle;
            _current.Activate();
            return;
        }

        var window = new BlockedOverlayWindow();
        _current = window;
        window.SubtitleText.Text = subtitle;
        window.Closed += (_, _) =>
        {
            // The identity check keeps a closing older window from clearing a newer overlay.
            if (ReferenceEquals(_current, window))
            {
                _current = null;
            }
        };
        window.Activate();
    }

    private void DismissButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing fires the Closed handler, which clears _current so the next call builds a fresh
        // window.
        Close();
    }
}
