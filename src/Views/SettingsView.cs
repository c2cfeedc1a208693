/*
 * Builds the launcher's settings screen in code and keeps three game-launch flags of a
 * LauncherSettings object in step with its checkboxes. CreateContent assembles a bordered,
 * scrollable panel holding a title and one section, which CreateGameSettingsSection fills with a
 * checkbox and a hint line for each flag. Each checkbox starts from the current value in the
 * shared settings object, and each toggle writes the new value back into that object at once.
 * After every write it calls SettingsManager.SaveSettings and then the optional callback given to
 * the constructor, in that order, so there is no separate apply step.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;

namespace AlreVik.Desktop.Views
{
    /// <summary>
    /// Holds no UI of its own until CreateContent is called, so a caller must call it to get
    /// anything to display.
    /// </summary>
    public class SettingsView
    {
        /// <summary>
        /// The settings instance is shared with the caller, not copied: checkbox handlers change
        /// its properties directly, so the caller sees every toggle at once.
        /// </summary>
        private readonly LauncherSettings _settings;
        /// <summary>
        /// Optional; when null the handlers skip it through the null-conditional call and only
        /// SettingsManager.SaveSettings runs.
        /// </summary>
        private readonly Action? _saveSettingsCallback;
        /// <summary>
        /// The three checkbox fields stay null until CreateGameSettingsSection runs, and a second
        /// CreateContent call replaces them with new controls.
        /// </summary>
        private CheckBox? _use3DCheckBox;
        private CheckBox? _useDirectXCheckBox;
        private CheckBox? _useVSync60CheckBox;

        public SettingsView(LauncherSettings settings, Action? saveSettingsCallback = null)
        {
            // Fails fast here because every checkbox reads and writes this object.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _saveSettingsCallback = saveSettingsCallback;
        }

        public Control CreateContent()
        {
            // Both brushes run diagonally from the top-left corner (0,0) to the bottom-right
            // corner (1,1) in relative units.
            var mainContainer = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromRgb(55, 55, 55), 0),
                        new GradientStop(Color.FromRgb(50, 50, 50), 0.5),
                        new GradientStop(Color.FromRgb(45, 45, 45), 1)
                    }
                },
                BorderBrush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromRgb(102, 51, 153), 0),
                        new GradientStop(Color.FromRgb(80, 80, 80), 1)
                    }
                },
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(20),
                Padding = new Thickness(30)
            };

            // Horizontal scrolling is disabled so the content is held to the viewport width, which
            // lets the hint text blocks wrap instead of growing sideways; vertical scrolling
            // appears only when the content is taller than the view.
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };

            var content = new StackPanel
            {
                Spacing = 25
            };

            // The order of children is the top-to-bottom order on screen, with 25 units of spacing
            // between them.
            content.Children.Add(CreateTitle());
            content.Children.Add(CreateGameSettingsSection());

            scrollViewer.Content = content;
            mainContainer.Child = scrollViewer;

            return mainContainer;
        }

        /// <summary>
        /// The foreground gradient runs horizontally, from (0,0) to (1,0), so the title's colour
        /// shifts from left to right.
        /// </summary>
        private TextBlock CreateTitle()
        {
            return new TextBlock
            {
                Text = "SETTINGS",
                FontSize = 32,
                FontWeight = FontWeight.Bold,
                Foreground = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromRgb(153, 102, 204), 0),
                        new GradientStop(Color.FromRgb(102, 51, 153), 1)
                    }
                }
            };
        }

        /// <summary>
        /// Builds the controls on each call and stores the checkboxes in the fields, reading the
        /// current values of _settings at build time.
        /// </summary>
        private Border CreateGameSettingsSection()
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(20)
            };

            var stackPanel = new StackPanel
            {
                Spacing = 15
            };

            // Section title
            stackPanel.Children.Add(new TextBlock
            {
                Text = "IN-GAME SETTINGS",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204))
            });

            // Info text
            stackPanel.Children.Add(new TextBlock
            {
                Text = "These settings control how the game launches. Changes take effect the next time you start the game.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            // 3D Mode checkbox
            _use3DCheckBox = new CheckBox
            {
                Content = "Enable 3D Mode",
                IsChecked = _settings.Use3DMode,
                Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                Margin = new Thickness(0, 5, 0, 5)
            };
            // Handlers are attached after IsChecked is set in the initializer, so the starting
            // value does not fire them and no save happens while the view is being built.
            _use3DCheckBox.Checked += (s, e) => 
            { 
                _settings.Use3DMode = true; 
                // Runs on every single toggle, so clicking a box twice saves twice; the model has
                // already been updated on the line above when this call runs.
                SettingsManager.SaveSettings();
                // Runs after SettingsManager.SaveSettings, so a caller hooking this callback sees
                // the flag already changed.
                _saveSettingsCallback?.Invoke();
            };
            _use3DCheckBox.Unchecked += (s, e) => 
            { 
                _settings.Use3DMode = false; 
                SettingsManager.SaveSettings();
                _saveSettingsCallback?.Invoke();
            };
            stackPanel.Children.Add(_use3DCheckBox);

            // The left margin of 25 indents the hint under the checkbox label, and the top margin
            // of -5 pulls it up by that much from the panel's 15-unit spacing, so it sits 10 units
            // below its checkbox.
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Launches the game in 3D mode and enables 2D/3D transition when you press F12.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 160)),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(25, -5, 0, 5)
            });

            // DirectX checkbox
            _useDirectXCheckBox = new CheckBox
            {
                Content = "Enable DirectX 11",
                IsChecked = _settings.UseDirectX11,
                Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                Margin = new Thickness(0, 5, 0, 5)
            };
            // Same pattern as the 3D checkbox: set the flag, save, then notify. Only Checked and
            // Unchecked are handled.
            _useDirectXCheckBox.Checked += (s, e) => 
            { 
                _settings.UseDirectX11 = true; 
                SettingsManager.SaveSettings();
                _saveSettingsCallback?.Invoke();
            };
            _useDirectXCheckBox.Unchecked += (s, e) => 
            { 
                _settings.UseDirectX11 = false; 
                SettingsManager.SaveSettings();
                _saveSettingsCallback?.Invoke();
            };
            stackPanel.Children.Add(_useDirectXCheckBox);

            stackPanel.Children.Add(new TextBlock
            {
                Text = "Uses DirectX 11 instead of the default OpenGL.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 160)),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(25, -5, 0, 5)
            });

            // VSync 60 FPS checkbox
            _useVSync60CheckBox = new CheckBox
            {
                Content = "Enable VSync 60FPS",
                IsChecked = _settings.UseVSync60FPS,
                Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                Margin = new Thickness(0, 5, 0, 5)
            };
            // Same pattern again, for the VSync flag.
            _useVSync60CheckBox.Checked += (s, e) => 
            { 
                _settings.UseVSync60FPS = true; 
                SettingsManager.SaveSettings();
                _saveSettingsCallback?.Invoke();
            };
            _useVSync60CheckBox.Unchecked += (s, e) => 
            { 
                _settings.UseVSync60FPS = false; 
                SettingsManager.SaveSettings();
                _saveSettingsCallback?.Invoke();
            };
            stackPanel.Children.Add(_useVSync60CheckBox);

            // The bottom margin is 10 here, not 5 as on the earlier hints, which leaves extra
            // space at the end of the section.
            stackPanel.Children.Add(new TextBlock
            {
                Text = "Locks the frame rate to 60 FPS with vertical sync. Reduces screen tearing.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 160)),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(25, -5, 0, 10)
            });

            // The finished panel is placed inside the section border, and the caller places the
            // returned border into the main content stack.
            border.Child = stackPanel;

            return border;
        }
    }
}
