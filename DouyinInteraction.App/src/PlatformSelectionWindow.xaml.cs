/*
 * Modal platform picker that shows every platform descriptor as a button. Clicking an available
 * platform stores it in SelectedPlatform and closes the dialog with a true result. An unavailable
 * platform only shows a notice and leaves the dialog open. Pressing the left button anywhere else
 * on the surface drags the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DouyinInteraction.Core.Platforms;

namespace DouyinInteraction.App;

public partial class PlatformSelectionWindow : Window
{
    public PlatformSelectionWindow()
    {
        InitializeComponent();
        PlatformItemsControl.ItemsSource = PlatformDescriptor.All;
    }

    public PlatformDescriptor? SelectedPlatform { get; private set; }

    private void Platform_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PlatformDescriptor platform }) return;
        if (!platform.IsAvailable)
        {
            MessageBox.Show(this, "开发中", platform.DisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedPlatform = platform;
        // Setting DialogResult closes a window opened with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    private void WindowSurface_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that start inside a button are skipped so the button still receives its click
        // instead of a drag.
        if (e.ButtonState != MouseButtonState.Pressed || HasButtonAncestor(e.OriginalSource as DependencyObject))
            return;
        try
        {
            DragMove();
            e.Handled = true;
        }
        catch (InvalidOperationException)
        {
            // Mouse capture may already be released during fast user interaction.
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, so a press on a button's inner text or
    /// border also counts as a button press.
    /// </summary>
    private static bool HasButtonAncestor(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is Button) return true;
            source = VisualTreeHelper.GetParent(source);
        }
        return false;
    }
}
