/*
 * Builds a modal folder chooser for a cloud remote in code and returns the choice. The list starts
 * with a root entry followed by the supplied folder names. The Choose handler writes into a
 * captured local, which is returned once ShowDialog comes back.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FileSyncApp.UI
{
    /// Lets you pick a folder of a cloud remote.
    internal static class CloudFolderPicker
    {
        /// Returns the chosen remote folder, or null if cancelled.
        public static string Pick(Window owner, List<string> folders, string providerLabel)
        {
            // Stays null unless Choose is clicked, so Cancel and closing the window both yield
            // null.
            string result = null;
            var win = new Window
            {
                Title = "Choose " + providerLabel + " folder",
                Owner = owner,
                Width = 440,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = Theme.Brush("#FAFAF7"),
                Foreground = Theme.Brush("#1A2530"),
            };

            var list = new ListBox
            {
                Margin = new Thickness(20, 16, 20, 8),
                FontSize = 14,
            };
            // Index 0 stands for the remote root and is preselected, so clicking Choose without
            // changing the selection picks the root.
            list.Items.Add("(" + providerLabel + " root — everything)");
            foreach (string f in folders) list.Items.Add(f);
            list.SelectedIndex = 0;
            list.Background = Theme.Brush("#FFFFFF");
            list.Foreground = win.Foreground;
            list.BorderBrush = Theme.Brush("#E3E2DC");

            var ok = new Button { Content = "Choose", Width = 100, Height = 32, Margin = new Thickness(0, 0, 10, 16) };
            ok.Background = Theme.Brush("#0E7C66");
            ok.Foreground = System.Windows.Media.Brushes.White;
            ok.BorderThickness = new Thickness(0);
            // The root entry maps to an empty string; if nothing is selected, SelectedItem is null
            // and the result stays null as on cancel.
            ok.Click += (_, _) => { result = list.SelectedIndex == 0 ? "" : (string)list.SelectedItem; win.Close(); };
            var cancel = new Button { Content = "Cancel", Width = 90, Height = 32, Margin = new Thickness(0, 0, 20, 16) };
            cancel.Background = Theme.Brush("#FFFFFF");
            cancel.Foreground = win.Foreground;
            cancel.BorderBrush = Theme.Brush("#E3E2DC");
            cancel.Click += (_, _) => win.Close();

            var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                           HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);

            var hint = new TextBlock { Text = "Pick the folder that will mirror your local folder. You can " +
                                              "also type a subfolder later.",
                                      Foreground = Theme.Brush("#5A6672"), FontSize = 11.5,
                                      Margin = new Thickness(20, 0, 20, 6), TextWrapping = System.Windows.TextWrapping.Wrap };
            var stack = new StackPanel();
            stack.Children.Add(list);
            stack.Children.Add(hint);
            stack.Children.Add(buttons);
            win.Content = stack;

            // Blocks until the window closes, by which time the click handlers have set result.
            win.ShowDialog();
            return result;
        }
    }
}
