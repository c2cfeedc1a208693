/*
 * Builds the launcher sidebar at the given UI scaling, and keeps the pieces that later code needs.
 * CreateSidebarWithNavigation starts from CreateSidebar, so every sidebar gets a gradient
 * background and a starfield, then lays a five-row grid of title, navigation, status and actions
 * over it. Every starfield is registered with this factory, and the first one starts a single
 * shared timer that moves the stars of all registered starfields on each tick.
 * StopStarfieldAnimation ends that timer and forgets the canvases, and the next starfield built
 * afterwards starts a new timer. NavigationManager calls SetNavigationButtonActive to restyle the
 * buttons made here.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace AlreVik.Desktop.Services.UI
{
    /// <summary>
    /// Builds the sidebar (starfield, navigation, server status, PLAY and Refresh) at the given UI
    /// scaling, and keeps the status controls and starfield so the window can hand them to the
    /// background services.
    /// </summary>
    public class UIComponentFactory
    {
        /// <summary>
        /// Each starfield gets this many ellipses, and every timer tick walks all of them, so the
        /// per-tick work grows with this count.
        /// </summary>
        private const int StarCount = 70;
        /// <summary>
        /// Used both when a navigation button is created and when it is made inactive, so a
        /// deactivated button looks the same as a new one.
        /// </summary>
        private static readonly Color NavButtonColor = Color.FromRgb(60, 60, 60);
        private static readonly Color ActiveNavButtonColor = Color.FromRgb(102, 51, 153);

        /// <summary>
        /// Every size, font, margin and spacing built here goes through this scaling.
        /// </summary>
        private readonly UIScaling _scaling;
        /// <summary>
        /// One generator serves all starfields, so each starfield gets its own random layout.
        /// </summary>
        private readonly Random _random = new Random();
        /// <summary>
        /// Drifts the stars of every starfield this factory built slowly downwards.
        /// </summary>
        private DispatcherTimer? _starfieldTimer;
        /// <summary>
        /// The canvases the shared timer moves. It grows by one for each CreateSidebar call and is
        /// emptied only by StopStarfieldAnimation.
        /// </summary>
        private readonly List<Canvas> _starfields = new List<Canvas>();

        public UIComponentFactory(UIScaling scaling)
        {
            // A null scaling falls back to a default UIScaling, so later calls never need a null
            // check.
            _scaling = scaling ?? new UIScaling();
        }

        /// <summary>
        /// The server status text of the last sidebar built with navigation.
        /// </summary>
        public TextBlock? ServerStatusText { get; private set; }
        public Ellipse? StatusDot { get; private set; }
        public TextBlock? SimsOnlineText { get; private set; }
        public TextBlock? XenoviaTimeText { get; private set; }
        public Canvas? StarfieldCanvas { get; private set; }

        /// <summary>
        /// The plain sidebar: its background and a starfield behind whatever is added to it.
        /// </summary>
        public Panel CreateSidebar(double width, double height)
        {
            // Clipping keeps stars that sit partly past the edge, such as those wrapped to just
            // above the top, from drawing outside the sidebar.
            var sidebar = new Panel
            {
                Width = width,
                ClipToBounds = true,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(38, 24, 58), 0),
                        new GradientStop(Color.FromRgb(28, 22, 38), 0.6),
                        new GradientStop(Color.FromRgb(25, 25, 25), 1)
                    }
                }
            };

            // This is overwritten on every call, so the property always refers to the starfield of
            // the latest sidebar. Adding it first puts it behind every child added later.
            StarfieldCanvas = CreateStarfield(width, height);
            sidebar.Children.Add(StarfieldCanvas);
            return sidebar;
        }

        /// <summary>
        /// The sidebar with its navigation buttons (Home, Open Lots, Installer, Updater, Code Helper,
        /// Settings, in that order, in the grid's first StackPanel), the server status, the Sims
        /// Online count, the Xenovia clock and the PLAY and Refresh buttons.
        /// </summary>
        public Panel CreateSidebarWithNavigation(
            double width,
            double height,
            EventHandler<RoutedEventArgs> homeClickHandler,
            EventHandler<RoutedEventArgs> openLotsClickHandler,
            EventHandler<RoutedEventArgs> installerClickHandler,
            EventHandler<RoutedEventArgs> updaterClickHandler,
            EventHandler<RoutedEventArgs> codeHelperClickHandler,
            EventHandler<RoutedEventArgs> settingsClickHandler,
            EventHandler<RoutedEventArgs> playClickHandler,
            EventHandler<RoutedEventArgs> refreshClickHandler)
        {
            // The starfield is the sidebar's first child, and the grid added at the end draws over
            // it.
            var sidebar = CreateSidebar(width, height);

            var layout = new Grid { Margin = _scaling.ScaleThickness(new Thickness(12, 20, 12, 16)) };
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // This star row is left empty and takes the leftover height, which pushes the status
            // section and the action buttons to the bottom of the sidebar.
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var title = new TextBlock
            {
                Text = "ALREVIK",
                FontSize = _scaling.ScaleFont(26),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = _scaling.ScaleThickness(new Thickness(0, 0, 0, 20)),
                Foreground = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(153, 102, 204), 0),
                        new GradientStop(Color.FromRgb(102, 51, 153), 1)
                    }
                }
            };
            Grid.SetRow(title, 0);
            layout.Children.Add(title);

            var navigation = new StackPanel { Spacing = _scaling.ScaleSpacing(8) };
            navigation.Children.Add(CreateNavigationButton("Home", homeClickHandler));
            navigation.Children.Add(CreateNavigationButton("Open Lots", openLotsClickHandler));
            navigation.Children.Add(CreateNavigationButton("Installer", installerClickHandler));
            navigation.Children.Add(CreateNavigationButton("Updater", updaterClickHandler));
            navigation.Children.Add(CreateNavigationButton("Code Helper", codeHelperClickHandler));
            navigation.Children.Add(CreateNavigationButton("Settings", settingsClickHandler));
            Grid.SetRow(navigation, 1);
            layout.Children.Add(navigation);

            var status = CreateStatusSection();
            Grid.SetRow(status, 3);
            layout.Children.Add(status);

            var actions = new StackPanel { Spacing = _scaling.ScaleSpacing(8) };
            // With height 48 and font 20, the PLAY button is Bold under CreateSidebarButton's
            // rule. The Refresh button, at 30 and 12, stays Medium.
            var playButton = CreateSidebarButton("PLAY", Color.FromRgb(76, 175, 80), Color.FromRgb(100, 200, 100), 48, 20);
            playButton.Click += playClickHandler;
            actions.Children.Add(playButton);
            var refreshButton = CreateSidebarButton("Refresh", Color.FromRgb(70, 50, 95), Color.FromRgb(120, 70, 180), 30, 12);
            refreshButton.Click += refreshClickHandler;
            actions.Children.Add(refreshButton);
            Grid.SetRow(actions, 4);
            layout.Children.Add(actions);

            sidebar.Children.Add(layout);
            return sidebar;
        }

        /// <summary>
        /// Marks a navigation button as the active one, or returns it to the normal look.
        /// </summary>
        public void SetNavigationButtonActive(Button button, bool isActive)
        {
            // The inactive colors match those in CreateNavigationButton, so turning a button off
            // restores its original look.
            button.Background = new SolidColorBrush(isActive ? ActiveNavButtonColor : NavButtonColor);
            button.BorderBrush = new SolidColorBrush(isActive ? Color.FromRgb(153, 102, 204) : Color.FromRgb(90, 90, 90));
            button.FontWeight = isActive ? FontWeight.Bold : FontWeight.Medium;
        }

        /// <summary>
        /// Stops the drift of the stars that this factory animates.
        /// </summary>
        public void StopStarfieldAnimation()
        {
            // The null check makes repeated calls harmless. Removing the handler and clearing the
            // field lets the next CreateStarfield start a new timer.
            if (_starfieldTimer != null)
            {
                _starfieldTimer.Stop();
                _starfieldTimer.Tick -= OnStarfieldTick;
                _starfieldTimer = null;
            }
            // The list is cleared even when no timer was running, so stopped canvases are never
            // picked up by a later timer.
            _starfields.Clear();
        }

        private Button CreateNavigationButton(string text, EventHandler<RoutedEventArgs> clickHandler)
        {
            // Height 38 and font 14 give a Medium-weight button, the same size for all six
            // navigation entries.
            var button = CreateSidebarButton(text, NavButtonColor, Color.FromRgb(90, 90, 90), 38, 14);
            button.Click += clickHandler;
            return button;
        }

        private Button CreateSidebarButton(string text, Color background, Color border, double height, double fontSize)
        {
            // Height and font size are scaled, but the border thickness of 1 and corner radius of
            // 6 are not. The weight rule reads the unscaled font size, so scaling never changes
            // which buttons are bold.
            return new Button
            {
                Content = text,
                Height = _scaling.ScaleDimension(height),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(background),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                FontSize = _scaling.ScaleFont(fontSize),
                FontWeight = fontSize >= 20 ? FontWeight.Bold : FontWeight.Medium
            };
        }

        /// <summary>
        /// Every call replaces the four public status controls, so only the section built last is
        /// reachable through those properties.
        /// </summary>
        private StackPanel CreateStatusSection()
        {
            var section = new StackPanel
            {
                Spacing = _scaling.ScaleSpacing(6),
                Margin = _scaling.ScaleThickness(new Thickness(0, 10, 0, 16))
            };

            var statusLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = _scaling.ScaleSpacing(8) };
            statusLine.Children.Add(new TextBlock
            {
                Text = "Server:",
                FontSize = _scaling.ScaleFont(13),
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The dot starts gray, beside the "Checking..." text, and keeps that look until other
            // code changes it.
            StatusDot = new Ellipse
            {
                Width = _scaling.ScaleDimension(10),
                Height = _scaling.ScaleDimension(10),
                Fill = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                VerticalAlignment = VerticalAlignment.Center
            };
            statusLine.Children.Add(StatusDot);
            ServerStatusText = new TextBlock
            {
                Text = "Checking...",
                FontSize = _scaling.ScaleFont(13),
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                VerticalAlignment = VerticalAlignment.Center
            };
            statusLine.Children.Add(ServerStatusText);
            section.Children.Add(statusLine);

            SimsOnlineText = new TextBlock
            {
                Text = "Sims Online: ...",
                FontSize = _scaling.ScaleFont(13),
                Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240))
            };
            section.Children.Add(SimsOnlineText);

            XenoviaTimeText = new TextBlock
            {
                Text = "Time in Xenovia: ...",
                FontSize = _scaling.ScaleFont(13),
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204))
            };
            section.Children.Add(XenoviaTimeText);

            return section;
        }

        private Canvas CreateStarfield(double width, double height)
        {
            // With hit testing off, the stars never take pointer input from the buttons drawn
            // above them.
            var canvas = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
            for (int i = 0; i < StarCount; i++)
            {
                // Before scaling, a star is 1 to 3 units wide. Its speed tag is 0.15 times its
                // size, so at scale 1 a 2-unit star moves 0.3 per tick, or 3.75 per second at 12.5
                // ticks per second.
                var size = _scaling.ScaleDimension(1 + _random.NextDouble() * 2);
                var star = new Ellipse
                {
                    Width = size,
                    Height = size,
                    Fill = Brushes.White,
                    Opacity = 0.2 + _random.NextDouble() * 0.6,
                    // Larger stars drift faster, which reads as nearer.
                    Tag = size * 0.15
                };
                // Stars are scattered over the width and height passed in, not the canvas's
                // laid-out size. The tick only wraps them against the real height.
                Canvas.SetLeft(star, _random.NextDouble() * width);
                Canvas.SetTop(star, _random.NextDouble() * height);
                canvas.Children.Add(star);
            }

            _starfields.Add(canvas);
            // There is a single timer for all starfields. Only the first starfield, or the first
            // one after a stop, creates and starts it.
            if (_starfieldTimer == null)
            {
                // An 80 ms interval gives 12.5 ticks a second on the UI thread.
                _starfieldTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
                _starfieldTimer.Tick += OnStarfieldTick;
                _starfieldTimer.Start();
            }
            return canvas;
        }

        private void OnStarfieldTick(object? sender, EventArgs e)
        {
            foreach (var canvas in _starfields)
            {
                // A canvas that has not been laid out yet still has zero height, so it is skipped
                // until layout gives it a size.
                var bottom = canvas.Bounds.Height;
                if (bottom <= 0)
                    continue;

                foreach (var child in canvas.Children)
                {
                    // Only ellipses that carry a double speed tag move, so other children added to
                    // a canvas are left alone.
                    if (child is Ellipse star && star.Tag is double speed)
                    {
                        var top = Canvas.GetTop(star) + speed;
                        // A star that passes the bottom edge restarts one star-height above the
                        // top, so it slides back in. For example, with a bottom of 600, a top of
                        // 599.9 plus 0.3 gives 600.2, and a 2-unit star is placed at -2.
                        Canvas.SetTop(star, top > bottom ? -star.Height : top);
                    }
                }
            }
        }
    }
}
