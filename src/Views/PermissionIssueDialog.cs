using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlreVik.Desktop.Services;

namespace AlreVik.Desktop.Views
{
    /// <summary>
    /// The player's answer to the permission dialog.
    /// </summary>
    public class PermissionDialogResult
    {
        public bool RestartAsAdmin { get; set; }
        public string? SelectedPath { get; set; }

        /// <summary>
        /// True unless a button other than Cancel was chosen; closing the window counts as Cancel.
        /// </summary>
        public bool Cancelled { get; set; } = true;
    }

    /// <summary>
    /// Modal dialog that explains a permission or path problem and offers a restart as
    /// administrator, a suggested install path, or Cancel.
    /// </summary>
    public static class PermissionIssueDialog
    {
        public static async Task<PermissionDialogResult> ShowPermissionDialogAsync(Window owner, string message, bool requiresAdminRestart, string[] suggestedPaths)
        {
            var result = new PermissionDialogResult();
            var dialog = new Window
            {
                Title = "Permission Issue",
                Width = 520,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45))
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(25),
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 220, 220)),
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                LineHeight = 20
            });

            void Choose(Action<PermissionDialogResult> choice)
            {
                result.Cancelled = false;
                choice(result);
                dialog.Close();
            }

            if (requiresAdminRestart)
            {
                var restartButton = PermissionDialogManager.CreateDialogButton("Restart as Administrator", Color.FromRgb(102, 51, 153), Color.FromRgb(120, 70, 180), 240, 35);
                restartButton.Click += (s, e) => Choose(r => r.RestartAsAdmin = true);
                panel.Children.Add(restartButton);
            }

            if (suggestedPaths?.Length > 0)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Or install to one of these folders:",
                    Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204)),
                    FontSize = 13,
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                foreach (var path in suggestedPaths)
                {
                    var pathButton = PermissionDialogManager.CreateDialogButton(path, Color.FromRgb(60, 60, 60), Color.FromRgb(80, 80, 80), 440, 35);
                    pathButton.FontSize = 12;
                    pathButton.Click += (s, e) => Choose(r => r.SelectedPath = path);
                    panel.Children.Add(pathButton);
                }
            }

            var cancelButton = PermissionDialogManager.CreateDialogButton("Cancel", Color.FromRgb(244, 67, 54), Color.FromRgb(255, 87, 74), 100, 35);
            cancelButton.Click += (s, e) => dialog.Close();
            panel.Children.Add(cancelButton);

            dialog.Content = panel;
            await dialog.ShowDialog(owner);
            return result;
        }
    }
}
