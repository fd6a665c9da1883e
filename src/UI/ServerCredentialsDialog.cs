/*
 * Builds and shows a modal login form for an SFTP or WebDAV server and returns what the user
 * typed. Pick picks a field list from the provider string, creates one input per field and then
 * blocks in ShowDialog until the window closes. The Connect handler is the only place the captured
 * result is filled, so closing the window any other way yields null. Text inputs and password
 * inputs are kept in separate maps keyed by config key, and Connect merges them into one
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FileSyncApp.UI;

/// <summary>
/// Shared credentials prompt for connecting to an SFTP or WebDAV server.
/// Returns a Dictionary keyed by field name (sftp: host/port/user/pass;
/// webdav: url/user/pass), or <c>null</c> if cancelled.
/// </summary>
internal static class ServerCredentialsDialog
{
    /// <summary>
    /// Any provider value other than "sftp" gets the URL-based field list, so an unknown provider
    /// is handled like WebDAV. The returned dictionary holds every key of the chosen list, even for
    /// empty inputs. No value is checked, so the port comes back as unvalidated text.
    /// </summary>
    public static Dictionary<string, string>? Pick(Window owner, string providerLabel, string provider)
    {
        // (configKey, label, isPassword)
        var fields = provider == "sftp"
            ? new[]
            {
                ("host", "Server address (e.g. server.example.com)", false),
                ("port", "Port (default 22)",                        false),
                ("user", "Username",                                 false),
                ("pass", "Password",                                 true),
            }
            : new[]
            {
                ("url",  "Server URL (e.g. https://nas.local/dav)",  false),
                ("user", "Username",                                 false),
                ("pass", "Password",                                 true),
            };

        // Stays null unless Connect runs; both Cancel and the title-bar close button leave it
        // null.
        Dictionary<string, string>? result = null;
        // Height grows by 64 units per field: the four SFTP fields give 260 + 256 = 516, and the
        // three WebDAV fields give 452.
        var win = new Window
        {
            Title = "Connect to " + providerLabel,
            Owner = owner,
            Width = 460,
            Height = 260 + fields.Length * 64,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Theme.Brush("#FAFAF7"),
            Foreground = Theme.Brush("#1A2530"),
        };
        var panel = new StackPanel { Margin = new Thickness(22, 16, 22, 12) };

        var boxes = new Dictionary<string, TextBox>();
        var passwords = new Dictionary<string, PasswordBox>();
        foreach (var (key, label, isPassword) in fields)
        {
            panel.Children.Add(new TextBlock { Text = label, Foreground = Theme.Brush("#5A6672"), FontSize = 11.5, Margin = new Thickness(0, 8, 0, 4) });
            if (isPassword)
            {
                var pb = new PasswordBox { FontSize = 13, Background = Theme.Brush("#FFFFFF"), Foreground = win.Foreground, BorderBrush = Theme.Brush("#E3E2DC"), Padding = new Thickness(8, 6, 8, 6) };
                passwords[key] = pb;
                panel.Children.Add(pb);
            }
            else
            {
                var tb = new TextBox { FontSize = 13, Background = Theme.Brush("#FFFFFF"), Foreground = win.Foreground, BorderBrush = Theme.Brush("#E3E2DC"), Padding = new Thickness(8, 6, 8, 6) };
                boxes[key] = tb;
                panel.Children.Add(tb);
            }
        }
        // Only the SFTP list has a port field, so the 22 default is prefilled there alone; the
        // user may overwrite it or clear it.
        if (boxes.ContainsKey("port")) boxes["port"].Text = "22";

        var ok = new Button { Content = "Connect", Width = 100, Height = 32, Margin = new Thickness(0, 14, 10, 4), Background = Theme.Brush("#0E7C66"), Foreground = Brushes.White, BorderThickness = new Thickness(0) };
        var cancel = new Button { Content = "Cancel", Width = 90, Height = 32, Margin = new Thickness(0, 14, 0, 4), Background = Theme.Brush("#FFFFFF"), Foreground = win.Foreground, BorderBrush = Theme.Brush("#E3E2DC") };
        ok.Click += (_, _) =>
        {
            result = new Dictionary<string, string>();
            // Text fields are trimmed of surrounding whitespace; a blank field is stored as an
            // empty string rather than left out.
            foreach (var kv in boxes) result[kv.Key] = kv.Value.Text.Trim();
            foreach (var kv in passwords) result[kv.Key] = kv.Value.Password;   // never trim a password
            win.Close();
        };
        cancel.Click += (_, _) => win.Close();

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        row.Children.Add(ok);
        row.Children.Add(cancel);
        panel.Children.Add(row);

        win.Content = panel;
        // Blocks until the window closes, so result is read only after any click handler has run.
        win.ShowDialog();
        return result;
    }
}
