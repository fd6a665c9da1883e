/*
 * Lists a pair's archived versions, modeless and built in code in the preview window's look. It
 * reads the versions folder as VersionStore lays it out: a folder per archiving time
 * ("yyyy-MM-dd HHmmss"), then left-side or right-side, then the file's path relative to the
 * pair's root. Newest first, each with its time, side and path; other folders, such as the backup
 * folders that rclone fills, are passed over.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace FileSyncApp.UI;

public class VersionsWindow : Window
{
    private record VersionEntry(string Time, string Side, string Path);

    public VersionsWindow(SyncPair pair)
    {
        Title = "Versions — " + pair.Name;
        Width = 720;
        Height = 480;
        MinWidth = 460;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Theme.Brush("#FAFAF7");
        Foreground = Theme.Brush("#1A2530");
        FontFamily = new FontFamily("Segoe UI");

        var entries = new List<VersionEntry>();
        if (Directory.Exists(pair.VersionsDir))
            foreach (var stampDir in Directory.EnumerateDirectories(pair.VersionsDir).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
            {
                if (!DateTime.TryParseExact(System.IO.Path.GetFileName(stampDir), "yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                    continue;
                foreach (var sideDir in Directory.EnumerateDirectories(stampDir).OrderBy(d => d))
                    foreach (var file in Directory.EnumerateFiles(sideDir, "*", SearchOption.AllDirectories).OrderBy(f => f))
                        entries.Add(new VersionEntry(time.ToString("yyyy-MM-dd HH:mm:ss"), System.IO.Path.GetFileName(sideDir),
                            System.IO.Path.GetRelativePath(sideDir, file)));
            }

        var grid = new Grid { Margin = new Thickness(20) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Versions — " + pair.Name, FontSize = 17, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            Text = entries.Count == 0
                ? "No versions archived yet — files that a sync replaces will appear here."
                : $"{entries.Count} archived version(s), newest first, in {pair.VersionsDir}",
            FontSize = 13,
            Foreground = Theme.Brush("#5A6672"),
            Margin = new Thickness(0, 6, 0, 12),
            TextWrapping = TextWrapping.Wrap,
        });
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        var view = new GridView();
        view.Columns.Add(new GridViewColumn { Header = "Archived", Width = 150, DisplayMemberBinding = new Binding(nameof(VersionEntry.Time)) });
        view.Columns.Add(new GridViewColumn { Header = "Side", Width = 90, DisplayMemberBinding = new Binding(nameof(VersionEntry.Side)) });
        view.Columns.Add(new GridViewColumn { Header = "File", Width = 420, DisplayMemberBinding = new Binding(nameof(VersionEntry.Path)) });
        var list = new ListView
        {
            View = view,
            ItemsSource = entries,
            Background = Theme.Brush("#FFFFFF"),
            BorderBrush = Theme.Brush("#E3E2DC"),
        };
        Grid.SetRow(list, 1);
        grid.Children.Add(list);

        Content = grid;
    }
}
