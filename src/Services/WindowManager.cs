using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlreVik.Desktop.Services
{
    /// <summary>
    /// Handles window resizing, screen resolution detection, and UI scaling
    /// </summary>
    public class WindowManager : IDisposable
    {
        /// <summary>
        /// Only this window is ever read or resized; the manager does not create it.
        /// </summary>
        private readonly Window _window;
        private UIScaling _currentScaling;
        /// <summary>
        /// Set while HandleWindowResize is awaiting, so a second call arriving during the delay
        /// returns false instead of running alongside it.
        /// </summary>
        private bool _isResizing;
        /// <summary>
        /// MinValue makes the first ShouldHandleResize call always pass the 150 ms check.
        /// </summary>
        private DateTime _lastResizeTime = DateTime.MinValue;
        private bool _disposed = false;
        /// <summary>
        /// The size last seen while the window was not maximized; saved in place of the maximized
        /// size, so un-maximizing after a restart gives the normal size back.
        /// </summary>
        private Size _normalSize;

        /// <summary>
        /// Arguments are the old scaling, the new scaling and the clamped size that produced the
        /// change.
        /// </summary>
        public event Action<UIScaling, UIScaling, Size> OnScalingChanged;

        /// <summary>
        /// The window is required up front because every other member reads or writes it.
        /// </summary>
        public WindowManager(Window window)
        {
            _window = window ?? throw new ArgumentNullException(nameof(window));
            _window.PropertyChanged += (s, e) =>
            {
                if (_window.WindowState == WindowState.Normal && (e.Property == Window.WidthProperty || e.Property == Window.HeightProperty))
                    _normalSize = new Size(_window.Width, _window.Height);
            };
        }

        /// <summary>
        /// Initialize window with optimal settings
        /// </summary>
        public void InitializeWindow()
        {
            // Any failure below falls back to the optimal size, so _currentScaling is always set
            // when this returns.
            try
            {
                // Restore saved window state first, then calculate optimal settings
                RestoreWindowState();

                // Get initial scaling after window is positioned
                var currentSize = new Size(_window.Width, _window.Height);
                // Scaling is taken from the restored size, not from the screen, so a saved small
                // window keeps a smaller scale.
                _currentScaling = ScreenResolutionManager.GetUIScaling(currentSize);

                // Set window constraints
                ScreenResolutionManager.SetWindowConstraints(_window);

                // Enable resize handling
                _window.CanResize = true;

            }
            catch (Exception ex)
            {

                // Fallback to safe defaults
                var fallbackSize = ScreenResolutionManager.GetOptimalWindowSize();
                // Only size is reset here; the position left by a partly finished restore stays as
                // it was.
                _window.Width = fallbackSize.Width;
                _window.Height = fallbackSize.Height;
                _currentScaling = ScreenResolutionManager.GetUIScaling(fallbackSize);
            }
        }

        /// <summary>
        /// Setup optimal window size and position
        /// </summary>
        public void SetupOptimalWindow()
        {
            // The size is computed once and reused for the scaling and the position, so all three
            // agree.
            var optimalSize = ScreenResolutionManager.GetOptimalWindowSize();
            var scaling = ScreenResolutionManager.GetUIScaling(optimalSize);

            _window.Title = "BradeTec Launcher";
            _window.Width = optimalSize.Width;
            _window.Height = optimalSize.Height;

            // Set constraints
            ScreenResolutionManager.SetWindowConstraints(_window);

            // Position window
            var optimalPosition = ScreenResolutionManager.GetOptimalWindowPosition(optimalSize);
            // The position only takes effect because the startup location is Manual; with a
            // centered startup location it would be overridden when the window is shown.
            _window.Position = optimalPosition;
            _window.WindowStartupLocation = WindowStartupLocation.Manual;

            _window.CanResize = true;

            _currentScaling = scaling;

        }

        /// <summary>
        /// Handle window size changes
        /// </summary>
        public async Task<bool> HandleWindowResize()
        {
            // Re-entrant calls, such as resize events raised while the size is being handled,
            // return false at once.
            if (_isResizing) return false; // Prevent recursion

            try
            {
                // Set before the delay, so the whole throttled window counts as busy.
                _isResizing = true;

                // Throttle resize events
                await Task.Delay(50);

                // Get current window size
                var currentWidth = _window.Width;
                // The size is read after the delay so the most recent value from a drag is used.
                var currentHeight = _window.Height;

                // Get constraints
                var minSize = ScreenResolutionManager.GetMinimumWindowSize();
                var maxSize = ScreenResolutionManager.GetMaximumWindowSize();

                // Clamp window size to constraints
                var clampedWidth = Math.Max(minSize.Width, Math.Min(maxSize.Width, currentWidth));
                // Max after Min makes the minimum win if the two bounds ever cross. Example: min
                // 800, max 1920, width 2400 gives 1920; width 500 gives 800.
                var clampedHeight = Math.Max(minSize.Height, Math.Min(maxSize.Height, currentHeight));

                // The clamped size is used only to compute scaling; the window itself is not
                // resized here.
                var newSize = new Size(clampedWidth, clampedHeight);

                // Check if scaling changed
                var newScaling = ScreenResolutionManager.GetUIScaling(newSize);

                // Changes of 0.05 or less are ignored so small drags do not fire the event.
                // Example: 1.00 to 1.04 is ignored, 1.00 to 1.10 fires.
                if (Math.Abs(newScaling.Scale - _currentScaling.Scale) > 0.05)
                {
                    // The field is updated before the event fires, so handlers reading
                    // CurrentScaling already see the new value.
                    var oldScaling = _currentScaling;
                    _currentScaling = newScaling;

                    OnScalingChanged?.Invoke(oldScaling, newScaling, newSize);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any failure counts as no scaling change.
                return false;
            }
            finally
            {
                // Always cleared, even on failure, so one exception cannot block every later
                // resize.
                _isResizing = false;
            }
        }

        /// <summary>
        /// Check if resize should be handled (throttling)
        /// </summary>
        public bool ShouldHandleResize()
        {
            // Returns true at most once per 150 ms; a caller that gets false should drop that
            // event.
            var now = DateTime.UtcNow;
            if (now - _lastResizeTime > TimeSpan.FromMilliseconds(150))
            {
                _lastResizeTime = now;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Save current window state to config file
        /// </summary>
        public void SaveWindowState()
        {
            try
            {
                // The position is read as it is now; when maximized the size is the last normal
                // one, not the maximized one.
                var maximized = _window.WindowState == WindowState.Maximized;
                var settings = new SavedWindowState
                {
                    Width = maximized ? _normalSize.Width : _window.Width,
                    Height = maximized ? _normalSize.Height : _window.Height,
                    X = _window.Position.X,
                    Y = _window.Position.Y,
                    IsMaximized = maximized
                };

                // Creates the folder if it is not there, so the first save on a new machine does
                // not fail.
                Directory.CreateDirectory(GetSettingsDirectory());
                var settingsPath = Path.Combine(GetSettingsDirectory(), "window_state.json");
                var json = System.Text.Json.JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
                // Errors are swallowed, so a failed save leaves the previous file in place and the
                // app keeps running.
                File.WriteAllText(settingsPath, json);

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Restore saved window state
        /// </summary>
        public void RestoreWindowState()
        {
            try
            {
                // Same file name and folder as SaveWindowState; both must change together.
                var settingsPath = Path.Combine(GetSettingsDirectory(), "window_state.json");

                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    // A corrupt file throws here and is handled by the catch, which leads to the
                    // optimal fallback.
                    var settings = System.Text.Json.JsonSerializer.Deserialize<SavedWindowState>(json);

                    if (settings != null)
                    {
                        // Validate saved position is still on screen
                        var savedPosition = new PixelPoint(settings.X, settings.Y);
                        var savedSize = new Size(settings.Width, settings.Height);

                        // For now, just check if position is reasonable (not negative)
                        bool isValidPosition = settings.X >= 0 && settings.Y >= 0;
                        // The saved size must be from 800x600 up to 2000x1500 inclusive; anything
                        // outside falls back to the optimal size.
                        bool isValidSize = settings.Width >= 800 && settings.Height >= 600 &&
                                          settings.Width <= 2000 && settings.Height <= 1500;

                        // Both the position and the size must pass; if either fails, nothing saved
                        // is applied.
                        if (isValidPosition && isValidSize)
                        {
                            var minSize = ScreenResolutionManager.GetMinimumWindowSize();
                            var maxSize = ScreenResolutionManager.GetMaximumWindowSize();

                            // Even a valid saved size is clamped again to this screen's limits,
                            // which may be tighter than the fixed range above.
                            _window.Width = Math.Max(minSize.Width, Math.Min(maxSize.Width, settings.Width));
                            _window.Height = Math.Max(minSize.Height, Math.Min(maxSize.Height, settings.Height));
                            _window.Position = savedPosition;

                            // Maximize is applied after the size is set, so the saved normal size
                            // stays as the window's width and height.
                            if (settings.IsMaximized)
                            {
                                _window.WindowState = WindowState.Maximized;
                            }

                            // The early return skips the fallback below; every other path reaches
                            // it.
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Fall back to optimal settings if restoration fails
            var optimalSize = ScreenResolutionManager.GetOptimalWindowSize();
            // Reached on a missing file, null content, out-of-range values or any exception.
            var optimalPosition = ScreenResolutionManager.GetOptimalWindowPosition(optimalSize);

            _window.Width = optimalSize.Width;
            _window.Height = optimalSize.Height;
            _window.Position = optimalPosition;
        }

        /// <summary>
        /// Get current UI scaling
        /// </summary>
        public UIScaling CurrentScaling => _currentScaling;

        /// <summary>
        /// Get optimal sidebar width for current window size
        /// </summary>
        public double GetOptimalSidebarWidth()
        {
            var currentSize = new Size(_window.Width, _window.Height);
            return ScreenResolutionManager.GetOptimalSidebarWidth(currentSize);
        }

        /// <summary>
        /// Update grid column widths for scaling changes
        /// </summary>
        public void UpdateMainGridLayout(Grid mainGrid, double newSidebarWidth)
        {
            // The null-conditional makes a null grid compare as false, so a null or column-less
            // grid is left alone.
            if (mainGrid?.ColumnDefinitions.Count > 0)
            {
                // Only the first column is treated as the sidebar.
                mainGrid.ColumnDefinitions[0].Width = new GridLength(newSidebarWidth, GridUnitType.Pixel);
            }
        }

        /// <summary>
        /// Check if currently handling resize
        /// </summary>
        public bool IsResizing => _isResizing;

        /// <summary>
        /// Picks the per-user config folder by platform: Application Data on Windows,
        /// Library/Application Support on macOS, ~/.config otherwise.
        /// </summary>
        private string GetSettingsDirectory()
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlreVik");
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "AlreVik");
            }
            else
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "AlreVik");
            }
        }

        // Data structure for saving window state
        private class SavedWindowState
        {
            /// <summary>
            /// Property names are the JSON keys in window_state.json; renaming one leaves older
            /// saved files without that value.
            /// </summary>
            public double Width { get; set; }
            public double Height { get; set; }
            /// <summary>
            /// Integers because the position is a PixelPoint in device pixels.
            /// </summary>
            public int X { get; set; }
            public int Y { get; set; }
            public bool IsMaximized { get; set; }
        }

        /// <summary>
        /// Disposing saves the window state once; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            
            try
            {
                // Save window state before disposal
                SaveWindowState();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Marked disposed even if the save failed, so a failed save is never retried here.
                _disposed = true;
            }
        }
    }
}
