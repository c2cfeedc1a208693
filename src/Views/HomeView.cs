/*
 * Builds the launcher's home panel, which holds a title, a game-status box with a refresh button
 * and a fixed list of tips, and keeps the status text in line with the configured game path.
 * CreateContent must run first, because it creates the status TextBlock and button that every
 * status check needs, and then it runs the first refresh. Each refresh does one of two things. If
 * the hosting window reports an operation in progress, it shows a holding message. Otherwise it
 * searches the configured path for a client folder, reusing the last search for two seconds. All
 * status text goes through UpdateStatusUI, which posts the change to the UI thread, and Dispose
 * sets a flag that stops later updates.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using AlreVik.Desktop.Services;
using AlreVik.Desktop.Models;

namespace AlreVik.Desktop.Views
{
    public class HomeView : IDisposable
    {
        private readonly GameService _gameService;
        private readonly LauncherSettings _settings;
        private readonly Action _saveSettingsCallback;

        private StackPanel? _homeContent;
        private TextBlock? _statusText;
        private Button? _refreshButton;

        /// <summary>
        /// A search result for the same root is reused only while it is younger than this. For
        /// example, a search started at time T is reused for calls up to just before T plus 2
        /// seconds.
        /// </summary>
        private static readonly TimeSpan ANALYSIS_CACHE_DURATION = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Both flags are volatile because they are read outside the lock and inside lambdas posted
        /// to the UI thread.
        /// </summary>
        private volatile bool _disposed = false;
        private volatile bool _isRefreshing = false;
        
        /// <summary>
        /// These two fields and _lastAnalysisTime form the one-entry search cache. A null found
        /// path is cached too and means "nothing found".
        /// </summary>
        private string? _lastAnalyzedPath;
        private string? _lastFoundXSOClientPath;
        /// <summary>
        /// Guards only the check-and-set of _isRefreshing. The status checks themselves run outside
        /// it.
        /// </summary>
        private readonly object _refreshLock = new object();
        private DateTime _lastAnalysisTime = DateTime.MinValue;

        public HomeView(GameService? gameService = null, LauncherSettings? settings = null, Action? saveSettingsCallback = null)
        {
            // Falls back to a new GameService when none is passed, so _gameService is never null.
            _gameService = gameService ?? new GameService();
            _settings = settings!;
            _saveSettingsCallback = saveSettingsCallback!;
        }

        public void RefreshFromSettings()
        {
            // The check and the set happen under one lock, so a second caller during a refresh
            // returns at once instead of running a parallel search. Such calls are dropped, not
            // queued.
            lock (_refreshLock)
            {
                if (_disposed || _isRefreshing)
                    return;
                _isRefreshing = true;
            }

            try
            {
                // While the main window reports an operation in progress, only the configured path
                // is shown and the disk is not searched.
                if (IsOperationInProgressInParent())
                {
                    CheckCurrentStatusDisplayOnly();
                }
                else
                {
                    CheckCurrentStatusWithSmartAnalysis();
                }
            }
            catch (Exception ex)
            {
                // Any exception from either check ends up as a red status message rather than
                // propagating to the caller.
                UpdateStatusUI($"Error checking game status: {ex.Message}", Color.FromRgb(244, 67, 54));
            }
            finally
            {
                // The flag is cleared in finally, so a refresh that throws does not leave every
                // later RefreshFromSettings call skipped.
                lock (_refreshLock)
                {
                    _isRefreshing = false;
                }
            }
        }

        /// <summary>
        /// Walks up the parent chain from the status text to the first Window whose runtime type
        /// name is "MainWindow" and calls its public parameterless IsOperationInProgress by
        /// reflection. It returns true only when that call yields the bool true. A missing window,
        /// a missing method, a non-bool result or false all give false.
        /// </summary>
        private bool IsOperationInProgressInParent()
        {
            try
            {
                // Before CreateContent, or while the panel is not yet attached to a window, there
                // is no parent chain and the result is false.
                if (_statusText?.Parent != null)
                {
                    var current = _statusText.Parent;
                    while (current != null)
                    {
                        if (current is Window window && window.GetType().Name == "MainWindow")
                        {
                            var method = window.GetType().GetMethod("IsOperationInProgress");
                            if (method != null && method.Invoke(window, null) is bool inProgress && inProgress)
                                return true;
                            // Stops at the first matching window even when it reports no
                            // operation, so outer windows are never checked.
                            break;
                        }
                        current = current.Parent as Control;
                    }
                }
            }
            catch
            {
                // Ignore reflection errors
            }
            return false;
        }

        /// <summary>
        /// Reads only the setting and touches no files, showing the path with an amber "in
        /// progress" note.
        /// </summary>
        private void CheckCurrentStatusDisplayOnly()
        {
            if (_disposed || _statusText == null)
                return;

            try
            {
                // A null Settings object is treated the same as an empty path.
                var configuredPath = SettingsManager.Settings?.GamePath;

                if (string.IsNullOrEmpty(configuredPath))
                {
                    UpdateStatusUI(
                        "No game path configured.\n\nUse 'Installer' to download the full game, or 'Updater' to browse to an existing XSO Client folder.",
                        Color.FromRgb(255, 193, 7));
                    return;
                }

                var shortConfiguredPath = ShortenPath(configuredPath, 60);
                UpdateStatusUI(
                    $"Operation in progress...\n\nCurrent path: {shortConfiguredPath}\n\nStatus will update when operation completes.",
                    Color.FromRgb(255, 193, 7));
            }
            catch (Exception ex)
            {
                UpdateStatusUI($"Error checking game status: {ex.Message}", Color.FromRgb(244, 67, 54));
            }
        }

        /// <summary>
        /// Requires both _statusText and _refreshButton, so it returns silently if called before
        /// CreateContent has built the status section.
        /// </summary>
        private void CheckCurrentStatusWithSmartAnalysis()
        {
            if (_disposed || _statusText == null || _refreshButton == null)
                return;

            try
            {
                var configuredPath = SettingsManager.Settings?.GamePath;

                if (string.IsNullOrEmpty(configuredPath))
                {
                    UpdateStatusUI(
                        "No game path configured.\n\nUse 'Installer' to download the full game, or 'Updater' to browse to an existing XSO Client folder.",
                        Color.FromRgb(255, 193, 7));
                    // Clearing the cache here means the next configured path is always searched on
                    // disk, even if it equals the last one and two seconds have not passed.
                    ClearAnalysisCache();
                    return;
                }

                // May return a cached result or, during an operation, the last stored result
                // instead of searching again.
                var foundXSOClientPath = FindXSOClientPathForDisplayOnly(configuredPath);

                if (!string.IsNullOrEmpty(foundXSOClientPath))
                {
                    var gameExePath = _gameService.GetGameExecutablePath(foundXSOClientPath);
                    // The executable name is used only for display. "FreeSO.exe" is shown when
                    // GameService returns null or empty.
                    var gameExeName = !string.IsNullOrEmpty(gameExePath) ? Path.GetFileName(gameExePath) : "FreeSO.exe";
                    var shortFoundPath = ShortenPath(foundXSOClientPath, 60);
                    // An exact string comparison, so a found path that differs from the setting
                    // only in case or a trailing separator is still labelled as found by smart
                    // search.
                    var isAutoDetected = foundXSOClientPath != configuredPath;
                    var pathNote = isAutoDetected ? " (found via smart search)" : "";

                    UpdateStatusUI(
                        $"✅ XSO Client ready to play!\n\nLocation: {shortFoundPath}{pathNote}\nExecutable: {gameExeName}\n\nClick PLAY to start the game!",
                        Color.FromRgb(76, 175, 80));
                }
                else
                {
                    // Tells apart a folder that exists but holds no client from a configured
                    // folder that is gone.
                    if (Directory.Exists(configuredPath))
                    {
                        var shortPath = ShortenPath(configuredPath, 60);
                        UpdateStatusUI(
                            $"❌ No XSO Client installation found.\n\nSearched in: {shortPath}\n(and up to 5 levels deep)\n\nUse 'Installer' for a fresh installation or 'Updater' to browse to your existing XSO Client folder.",
                            Color.FromRgb(244, 67, 54));
                    }
                    else
                    {
                        var shortPath = ShortenPath(configuredPath, 60);
                        UpdateStatusUI(
                            $"❌ Configured path no longer exists.\n\nLast known location: {shortPath}\n\nUse 'Installer' for a fresh installation or 'Updater' to browse to your existing XSO Client folder.",
                            Color.FromRgb(244, 67, 54));
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateStatusUI($"Error checking game status: {ex.Message}", Color.FromRgb(244, 67, 54));
            }
        }

        /// <summary>
        /// Returns the cached result when the same root was searched within
        /// ANALYSIS_CACHE_DURATION. During a parent operation it returns the last stored result,
        /// possibly null, without searching. Otherwise it searches and stores the root, the result
        /// and the time. Any exception returns null and leaves the cache untouched.
        /// </summary>
        private string? FindXSOClientPathForDisplayOnly(string searchRoot)
        {
            try
            {
                var now = DateTime.UtcNow;
                if (_lastAnalyzedPath == searchRoot && 
                    (_lastAnalysisTime + ANALYSIS_CACHE_DURATION) > now)
                {
                    return _lastFoundXSOClientPath;
                }

                if (IsOperationInProgressInParent())
                {
                    return _lastFoundXSOClientPath;
                }

                // The depth of 5 matches the "up to 5 levels deep" promised in the status and tips
                // text.
                var result = PathUtilities.FindXSOClientPath(searchRoot, 5);
                
                _lastAnalyzedPath = searchRoot;
                _lastFoundXSOClientPath = result;
                // The stored time is taken before the search started, so a search that takes 1.5
                // seconds leaves only about 0.5 seconds of cache reuse.
                _lastAnalysisTime = now;
                
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the control tree and returns the outer border. Creating the status section sets
        /// _statusText and _refreshButton, which must exist before the refresh call at the end.
        /// Calling it again replaces those fields with the new controls.
        /// </summary>
        public Control CreateContent()
        {
            var mainBorder = new Border
            {
                Background = new LinearGradientBrush()
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(55, 55, 55), 0),
                        new GradientStop(Color.FromRgb(50, 50, 50), 0.5),
                        new GradientStop(Color.FromRgb(45, 45, 45), 1)
                    }
                },
                BorderBrush = new LinearGradientBrush()
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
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

            _homeContent = new StackPanel { Spacing = 30 };

            _homeContent.Children.Add(CreateTitle());
            _homeContent.Children.Add(CreateGameStatusSection());
            _homeContent.Children.Add(CreateTipsSection());

            mainBorder.Child = _homeContent;

            // At this point the border has no parent window yet, so the operation check is false
            // and the full disk search runs.
            RefreshFromSettings();
            return mainBorder;
        }

        private TextBlock CreateTitle()
        {
            return new TextBlock
            {
                Text = "HOME",
                FontSize = 32,
                FontWeight = FontWeight.Bold,
                Foreground = new LinearGradientBrush()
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
        }

        private Border CreateGameStatusSection()
        {
            var section = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 10, 0, 10)
            };

            var panel = new StackPanel { Spacing = 12 };

            panel.Children.Add(new TextBlock
            {
                Text = "GAME STATUS",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204))
            });

            // This placeholder stays until the first posted UpdateStatusUI runs on the UI thread.
            _statusText = new TextBlock
            {
                Text = "Checking current game path...",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204)),
                Margin = new Thickness(0, 5, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
            panel.Children.Add(_statusText);

            _refreshButton = new Button
            {
                Content = "Refresh Status",
                Width = 120,
                Height = 30,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeight.Medium,
                CornerRadius = new CornerRadius(4),
                BorderBrush = new SolidColorBrush(Color.FromRgb(100, 200, 100)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 10, 0, 0)
            };
            // The handler is attached once, when the status section is built.
            _refreshButton.Click += RefreshButton_Click;
            panel.Children.Add(_refreshButton);

            section.Child = panel;
            return section;
        }

        /// <summary>
        /// Refuses with an orange message during a parent operation. Otherwise it clears the cache
        /// so the two-second reuse cannot apply, then runs the full check directly rather than
        /// through RefreshFromSettings and its _isRefreshing guard.
        /// </summary>
        private async void RefreshButton_Click(object? sender, RoutedEventArgs e)
        {
            if (IsOperationInProgressInParent())
            {
                UpdateStatusUI("Cannot refresh during active operation. Please wait for the current operation to complete.",
                    Color.FromRgb(255, 152, 0));
                return;
            }

            ClearAnalysisCache();
            CheckCurrentStatusWithSmartAnalysis();
        }

        /// <summary>
        /// With the path set to null, no root matches the cache. With the time set to MinValue, the
        /// age check fails as well.
        /// </summary>
        private void ClearAnalysisCache()
        {
            _lastAnalyzedPath = null;
            _lastFoundXSOClientPath = null;
            _lastAnalysisTime = DateTime.MinValue;
        }

        /// <summary>
        /// Delegates to PathUtilities, and every caller here passes a limit of 60 characters.
        /// </summary>
        private string ShortenPath(string path, int maxLength)
        {
            return PathUtilities.ShortenPathForDisplay(path, maxLength);
        }

        /// <summary>
        /// Posts to the UI thread so any thread may call it, and multiple messages land in the
        /// order they were posted. _disposed is checked both before posting and inside the lambda,
        /// because Dispose can run between the two.
        /// </summary>
        private void UpdateStatusUI(string message, Color color)
        {
            try
            {
                if (_disposed) return;

                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        if (_statusText != null && !_disposed)
                        {
                            _statusText.Text = message;
                            // A new brush is created on each update, so the colour tracks the
                            // message severity: green for ready, amber for pending, orange for
                            // refused, red for errors.
                            _statusText.Foreground = new SolidColorBrush(color);
                        }
                    }
                    catch
                    {
                        // Ignore UI update errors
                    }
                });
            }
            catch
            {
                // Ignore UI update errors
            }
        }

        /// <summary>
        /// Builds a fixed section of bullet tips and a closing green line. Nothing in it is updated
        /// after creation.
        /// </summary>
        private Border CreateTipsSection()
        {
            var section = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 10, 0, 10)
            };

            var panel = new StackPanel { Spacing = 12 };

            panel.Children.Add(new TextBlock
            {
                Text = "GETTING STARTED",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204))
            });

            var tipsPanel = new StackPanel { Spacing = 8 };

            var tips = new[]
            {
                "• New to BradeTec? Use the 'Installer' tab to download and install the full game.",
                "• Already have the game? Browse to the folder where your game is located in 'Installer' or 'Updater' tab (searches up to 5 levels deep).",
                "• Need updates? Use the 'Updater' tab when we announce patches on Discord.",
                "• The launcher remembers where your game is installed and will show the correct path here after installing or updating.",
                "• Download URLs are locked by default. Only unlock when instructed by administrators."
            };

            foreach (var tip in tips)
            {
                tipsPanel.Children.Add(new TextBlock
                {
                    Text = tip,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            // Added after the loop so it comes last, with an extra top margin that sets it apart
            // from the bullets.
            tipsPanel.Children.Add(new TextBlock
            {
                Text = "Ready to play? Hit the green 'PLAY' button when the game status shows ready!",
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });

            panel.Children.Add(tipsPanel);
            section.Child = panel;
            return section;
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize is called even though the class declares no finalizer. It keeps the
            // standard pattern for subclasses that might add one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Acts only on the first call with disposing true, and later calls do nothing. The flag is
        /// set first so that UI updates already posted and any later refresh see it and stop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                _disposed = true;
                
                try
                {
                    lock (_refreshLock)
                    {
                        // Releases the refresh flag under the same lock that RefreshFromSettings
                        // uses.
                        _isRefreshing = false;
                    }

                    ClearAnalysisCache();
                    // Dropping these references makes later status checks return early at their
                    // null checks.
                    _statusText = null;
                    _refreshButton = null;
                    _homeContent = null;
                }
                catch
                {
                    // Ignore disposal errors
                }
            }
        }
    }
}
