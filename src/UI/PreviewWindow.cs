/*
 * Shows the result of a dry-run comparison for one sync pair in a modal window and lets the user
 * either dismiss it or ask for a real sync. The constructor builds everything up front from its
 * arguments: a header whose summary depends on ok and the two counts, a read-only monospace box
 * for the detail text, and an action row. It reads only pair.Name and pair.Bootstrapped and writes
 * nothing itself. The caller reads SyncRequested or DialogResult after ShowDialog returns and
 * starts any sync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FileSyncApp.UI;

/// <summary>
/// Explicit, modal preview: the diff (what Sync would copy/update/delete)
/// is shown in a readable window. This window itself never writes files.
///
/// DialogResult == true means "the user chose to sync now" (the UI then
/// starts a normal sync).
/// </summary>
public class PreviewWindow : Window
{
    /// <summary>True if the user clicked "Sync now".</summary>
    public bool SyncRequested { get; private set; }

    /// <summary>
    /// ok says whether the preview completed. copied and deleted are shown as given and also decide
    /// whether Sync now appears. detail is displayed unchanged in the diff box.
    /// </summary>
    public PreviewWindow(Window? owner, SyncPair pair, bool ok, int copied, int deleted, string detail)
    {
        Title = "Preview — " + pair.Name;
        Owner = owner;
        Width = 640;
        Height = 480;
        MinWidth = 460;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.CanResize;
        Background = Theme.Brush("#FAFAF7");
        Foreground = Theme.Brush("#1A2530");
        FontFamily = new FontFamily("Segoe UI");

        var grid = new Grid { Margin = new Thickness(20) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                            // title
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });        // diff text
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });                            // actions

        // Header
        var header = new StackPanel();
        header.Children.Add(new TextBlock
        {
            Text = "Preview — " + pair.Name,
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
        });
        // There are three outcomes. When ok is false, an error line is shown in red whatever the
        // counts are. When ok is true and both counts are zero, it reports that nothing is needed.
        // Otherwise the counts are shown: copied=3, deleted=1 gives "3 item(s) to copy/update · 1
        // item(s) to delete (archived first)".
        string summary = ok
            ? (copied == 0 && deleted == 0
                ? "Everything is already in sync — no changes needed."
                : $"{copied} item(s) to copy/update  ·  {deleted} item(s) to delete (archived first)")
            : "Preview could not complete — see details below.";
        header.Children.Add(new TextBlock
        {
            Text = summary,
            FontSize = 13,
            Foreground = Theme.Brush(ok ? "#1A2530" : "#B3453E"),
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
        // Pairs not yet bootstrapped get an extra line saying the first sync only merges.
        if (!pair.Bootstrapped)
        {
            header.Children.Add(new TextBlock
            {
                Text = "First sync is a safe merge — nothing is deleted.",
                FontSize = 12,
                Foreground = Theme.Brush("#5A6672"),
                Margin = new Thickness(0, 3, 0, 0),
            });
        }
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        // Diff details (monospace, selectable, scrollable)
        var diffBorder = new Border
        {
            Background = Theme.Brush("#FFFFFF"),
            BorderBrush = Theme.Brush("#E3E2DC"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 12, 0, 12),
        };
        // NoWrap with both scrollbars keeps each line of detail on one row, so long paths scroll
        // sideways instead of breaking. IsReadOnly still allows selecting and copying the text.
        var diffBox = new TextBox
        {
            Text = detail,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Theme.Brush("#1A2530"),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            TextWrapping = TextWrapping.NoWrap,
        };
        diffBorder.Child = diffBox;
        Grid.SetRow(diffBorder, 1);
        grid.Children.Add(diffBorder);

        // Actions row
        var actions = new Grid();
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var hint = new TextBlock
        {
            Text = "Read-only preview — no files were changed.",
            FontSize = 12,
            Foreground = Theme.Brush("#5A6672"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(hint, 0);
        actions.Children.Add(hint);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var closeBtn = MakeBtn("Close", false);
        // Setting DialogResult closes the window. This works only when the window was opened with
        // ShowDialog; a window opened with Show throws here.
        closeBtn.Click += (_, _) => DialogResult = false;
        buttons.Children.Add(closeBtn);
        // Sync now is offered only when the preview succeeded and found at least one change. An
        // error or an already-in-sync result leaves just Close.
        if (ok && (copied > 0 || deleted > 0))
        {
            buttons.Children.Add(new Border { Width = 10 });
            var syncBtn = MakeBtn("Sync now", true);
            // SyncRequested mirrors a true DialogResult; closing from the title bar leaves it
            // false.
            syncBtn.Click += (_, _) => { SyncRequested = true; DialogResult = true; };
            buttons.Children.Add(syncBtn);
        }
        Grid.SetColumn(buttons, 1);
        actions.Children.Add(buttons);

        Grid.SetRow(actions, 2);
        grid.Children.Add(actions);

        Content = grid;
    }

    /// <summary>
    /// Primary buttons are wider and filled with the accent color with no border; secondary ones
    /// are white with a one-unit border.
    /// </summary>
    internal static Button MakeBtn(string text, bool primary)
    {
        var b = new Button
        {
            Content = text,
            Width = primary ? 110 : 96,
            Height = 32,
            Background = Theme.Brush(primary ? "#0E7C66" : "#FFFFFF"),
            Foreground = primary ? Brushes.White : Theme.Brush("#1A2530"),
            BorderThickness = primary ? new Thickness(0) : new Thickness(1),
            BorderBrush = Theme.Brush("#E3E2DC"),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        return b;
    }
}
