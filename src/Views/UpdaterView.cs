/*
 * Builds an Avalonia panel that downloads an update archive from a URL and applies it to a chosen
 * game folder, and keeps the panel's buttons in step with that work. The constructor creates three
 * helpers: an error display manager, a progress display manager and an installation controller.
 * InitializeComponents wires their events to handlers here, and CreateContent must then be called
 * to build the controls those handlers touch. A click on the update button claims
 * _operationInProgress under _uiStateLock and hands the URL to the controller. The controller's
 * state, progress and completion events then flow back into the display managers and restore the
 * buttons. Error-panel actions can restart elevated, stop locking processes or rerun the update
 * through the same click handler, and Dispose detaches every handler before disposing the helpers.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia;
using Avalonia.Interactivity;
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;
using AlreVik.Desktop.Views.Components;
using System.Threading.Tasks;
using System;
using Avalonia.Platform.Storage;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.IO.Compression;
using System.Threading;

namespace AlreVik.Desktop.Views
{   
    /// <summary>
    /// Owns its helper objects and disposes them in Dispose, so the view must be disposed when its
    /// tab goes away. No control exists until CreateContent runs, which is why every control field
    /// is nullable.
    /// </summary>
    public class UpdaterView : IDisposable
    {
        /// <summary>
        /// Required settings object, shared with the error manager and the controller. It supplies
        /// the initial game path text and the path used when closing locking processes.
        /// </summary>
        private readonly LauncherSettings _settings;
        /// <summary>
        /// Optional save hook that is only passed on to the error manager and the controller, so it
        /// may be null.
        /// </summary>
        private readonly Action? _saveSettingsCallback;
        private readonly GameService _gameService;
        private readonly FilePermissionService _permissionService;
        private bool _disposed;
        /// <summary>
        /// Guards each check-and-set of _operationInProgress together with the matching button
        /// state. Monitor locks are re-entrant on one thread, so a handler holding it can set the
        /// path text. The TextChanged handler that fires in turn can take the lock again without
        /// blocking.
        /// </summary>
        private readonly object _uiStateLock = new object(); // Debounce guard for button operations
        /// <summary>
        /// Set only while an update runs. Volatile lets IsOperationInProgress read it without
        /// taking the lock and still see the latest write.
        /// </summary>
        private volatile bool _operationInProgress; // Prevent concurrent operations - volatile for cross-thread visibility

        /// <summary>
        /// True while this view runs an operation; the main window reads it for Home.
        /// </summary>
        public bool IsOperationInProgress => _operationInProgress;
        
        // Official update server
        private const string DEFAULT_UPDATE_URL = "https://updates.example/patch/client-patch.zip";
        /// <summary>
        /// Null until CreateContent builds the game path section. Handlers either test it or
        /// dereference it with the null-forgiving operator.
        /// </summary>
        private TextBox? _gamePathTextBox;
        /// <summary>
        /// Holds the update URL. It is read-only and reset to the default whenever the unlock
        /// checkbox is cleared.
        /// </summary>
        private TextBox? _updateUrlTextBox;
        private CheckBox? _unlockUrlCheckBox;
        private Button? _updateButton;
        /// <summary>
        /// Hidden except while an update is running; made visible by the click handler and hidden
        /// again by the terminal-state handlers.
        /// </summary>
        private Button? _cancelDownloadButton;
        private ErrorDisplayManager? _errorDisplayManager;
        private ProgressDisplayManager? _progressDisplayManager;
        /// <summary>
        /// Runs the actual download and install, and reports back only through the events
        /// subscribed in InitializeComponents.
        /// </summary>
        private InstallationController? _installationController;
        /// <summary>
        /// Throws ArgumentNullException for null settings. Services and helpers are created here,
        /// but controls are not, so CreateContent has to follow before any UI handler can do
        /// visible work.
        /// </summary>
        public UpdaterView(LauncherSettings settings, Action? saveSettingsCallback = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _saveSettingsCallback = saveSettingsCallback;
            _gameService = new GameService();
            _permissionService = new FilePermissionService();
            
            InitializeComponents();
        }
        
        /// <summary>
        /// Every subscription made here is detached in Dispose(bool). A new event hookup must be
        /// added to both places, or the helper will keep this view alive and call into it after
        /// disposal.
        /// </summary>
        private void InitializeComponents()
        {
            // Initialize error display manager
            _errorDisplayManager = new ErrorDisplayManager(_settings, _saveSettingsCallback, _permissionService);
            _errorDisplayManager.ActionRequested += OnErrorActionRequested;
            _errorDisplayManager.PathSelected += OnPathSelectedFromError;
            
            // Initialize progress display manager
            _progressDisplayManager = new ProgressDisplayManager();
            _progressDisplayManager.CompletionDetected += OnProgressCompletionDetected;
            
            // Initialize installation controller
            _installationController = new InstallationController(_settings, _saveSettingsCallback, _gameService, _permissionService);
            _installationController.StateChanged += OnInstallationStateChanged;
            _installationController.StatusUpdateRequested += OnStatusUpdateFromController;
            _installationController.OperationCompleted += OnOperationCompleted;
            _installationController.DownloadProgress += OnDownloadProgressFromController;
            _installationController.ExtractionProgress += OnExtractionProgressFromController;
            _installationController.RetryAttempt += OnRetryAttemptFromController;
        }
        
        /// <summary>
        /// Refreshes the UI from saved settings - updates game path and other persisted values
        /// </summary>
        public void RefreshFromSettings()
        {
            // Reads the path from SettingsManager.Settings rather than from _settings. A null
            // settings object or null path shows an empty box.
            lock (_uiStateLock)
            {
                try
                {
                    // Before CreateContent there is no box, so the call does nothing. Setting Text
                    // raises TextChanged, and the handler re-takes the lock on this thread and
                    // writes a non-empty path back to SettingsManager.
                    if (_gamePathTextBox != null)
                    {
                        // Always read the path from settings to show what was actually saved
                        // This allows users to update via Updater if the game is already installed elsewhere
                        var currentPath = SettingsManager.Settings?.GamePath ?? "";
                        _gamePathTextBox.Text = currentPath;
                    }
                }
                catch (Exception)
                {
                    // Swallow refresh errors to avoid impacting other tabs
                }
            }
        }
        
        /// <summary>
        /// Stacks title, path section, URL section, buttons, progress bar, progress info and error
        /// panel in that order. The helpers are dereferenced with the null-forgiving operator
        /// because the constructor has already created them. Each call builds fresh controls and
        /// reassigns the control fields, so later handlers act on the most recently built tree.
        /// </summary>
        public Control CreateContent()
        {
            var mainContainer = CreateMainContainer();
            var stack = new StackPanel { Spacing = 18 };
            
            stack.Children.Add(CreateTitle());
            stack.Children.Add(CreateGamePathSection());
            stack.Children.Add(CreateUpdateUrlSection());
            stack.Children.Add(CreateDownloadControlsSection());
            
            // Use ProgressDisplayManager to create progress components
            stack.Children.Add(_progressDisplayManager!.CreateProgressBar());
            stack.Children.Add(_progressDisplayManager.CreateProgressInfoPanel());
            
            // Use ErrorDisplayManager to create error panel
            stack.Children.Add(_errorDisplayManager!.CreateErrorDetailsPanel());
            
            mainContainer.Child = stack;
            return mainContainer;
        }
        
        /// <summary>
        /// Outer frame shared by all sections. The background runs diagonally from lighter to
        /// darker grey, and the border fades from purple to grey.
        /// </summary>
        private Border CreateMainContainer()
        {
            // Dark gradient container with purple gradient border
            return new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(55, 55, 55), 0),      // #373737
                        new GradientStop(Color.FromRgb(50, 50, 50), 0.5),    // #323232
                        new GradientStop(Color.FromRgb(45, 45, 45), 1)       // #2d2d2d
                    }
                },
                BorderBrush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(102, 51, 153), 0),    // #663399
                        new GradientStop(Color.FromRgb(80, 80, 80), 1)       // #505050
                    }
                },
                BorderThickness = new Thickness(2),
                Margin = new Thickness(15),
                Padding = new Thickness(25)
            };
        }
        
        /// <summary>
        /// Heading text drawn with a horizontal purple gradient brush instead of a solid colour.
        /// </summary>
        private TextBlock CreateTitle()
        {
            // Classic purple gradient text
            return new TextBlock
            {
                Text = "UPDATER",
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                Foreground = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(153, 102, 204), 0),   // #9966cc - Medium Purple
                        new GradientStop(Color.FromRgb(102, 51, 153), 1)     // #663399 - Deep Purple
                    }
                }
            };
        }
        
        /// <summary>
        /// Game path row: a text box that fills the width and a fixed-width Browse button beside
        /// it.
        /// </summary>
        private Border CreateGamePathSection()
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 5)
            };

            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(new TextBlock 
            { 
                Text = "Game Path", 
                FontSize = 14, 
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204))
            });
            
            // Column 0 is star-sized, so the text box takes all width left over after the
            // auto-sized column 1 holding the Browse button.
            var panel = new Grid();
            panel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            panel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            
            // The initial Text comes from _settings.GamePath, with null shown as empty.
            // TextChanged is attached only after this initializer runs, so the initial value is
            // not written back as a change.
            _gamePathTextBox = new TextBox
            {
                Text = _settings.GamePath ?? "",
                Margin = new Thickness(0, 0, 10, 0),
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                BorderThickness = new Thickness(1),
                Height = 28,
                Padding = new Thickness(6, 4, 6, 4)
            };
            
            // Add save event when path changes
            _gamePathTextBox.TextChanged += OnPathTextChanged;
            
            Grid.SetColumn(_gamePathTextBox, 0);
            panel.Children.Add(_gamePathTextBox);
            
            var browseButton = new Button
            {
                Content = "Browse",
                Width = 70,
                Height = 28,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(102, 51, 153)),  // #663399
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(120, 70, 180)),  // #7846B4
                BorderThickness = new Thickness(1)
            };
            // Opens the folder picker. A chosen folder is written into the text box, and that in
            // turn saves it through OnPathTextChanged.
            browseButton.Click += BrowseGamePath_Click;
            Grid.SetColumn(browseButton, 1);
            panel.Children.Add(browseButton);
            
            stack.Children.Add(panel);
            border.Child = stack;
            return border;
        }
        
        /// <summary>
        /// URL section. The text box starts read-only and holds the default URL. Only the checkbox
        /// handlers change its editability, and unlocking never writes the URL to settings.
        /// </summary>
        private Border CreateUpdateUrlSection()
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 5)
            };

            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(new TextBlock 
            { 
                Text = "Update URL", 
                FontSize = 14, 
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204))
            });
            
            // Helper text
            stack.Children.Add(new TextBlock 
            { 
                Text = "Update file URL (locked for security - check below to unlock if instructed by admins):",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                Margin = new Thickness(0, -3, 0, 3)
            });
            
            // URL starts locked to the official update server for security
            _updateUrlTextBox = new TextBox
            {
                Height = 28,
                AcceptsReturn = false,
                TextWrapping = TextWrapping.NoWrap,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromRgb(35, 35, 35)),
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 4, 6, 4),
                Text = DEFAULT_UPDATE_URL,
                IsReadOnly = true, // Read-only until unlocked - never save or persist this value
            };
            stack.Children.Add(_updateUrlTextBox);
            
            // Unlock checkbox for advanced users
            _unlockUrlCheckBox = new CheckBox
            {
                Content = "⚠️ Allow Custom URL (Advanced Users Only)",
                IsChecked = false,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 5, 0, 0),
            };
            // Checked unlocks editing and Unchecked locks it again and restores the default, so
            // the two handlers must stay paired.
            _unlockUrlCheckBox.Checked += OnUnlockUrlChecked;
            _unlockUrlCheckBox.Unchecked += OnUnlockUrlUnchecked;
            stack.Children.Add(_unlockUrlCheckBox);
            
            // Warning text
            var warningText = new TextBlock
            {
                Text = "🔒 URL is locked to the official BradeTec update server for security. Only unlock if specifically instructed by administrators.",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
                FontStyle = FontStyle.Italic
            };
            stack.Children.Add(warningText);

            border.Child = stack;
            return border;
        }
        
        /// <summary>
        /// Button row: the update button fills the star column and the cancel button sits in the
        /// auto column to its right.
        /// </summary>
        private Grid CreateDownloadControlsSection()
        {
            var panel = new Grid();
            panel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            panel.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            
            // Starts the update. It is disabled while an operation runs, so repeated clicks cannot
            // start a second one.
            _updateButton = new Button
            {
                Content = "Download & Apply Update",
                Height = 40,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(120, 70, 180), 0),    // #7846B4
                        new GradientStop(Color.FromRgb(102, 51, 153), 0.5),  // #663399
                        new GradientStop(Color.FromRgb(76, 38, 114), 1)      // #4C2672
                    }
                },
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                BorderBrush = new SolidColorBrush(Color.FromRgb(120, 70, 180)),  // #7846B4
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0)
            };
            _updateButton.Click += UpdateButton_Click;
            Grid.SetColumn(_updateButton, 0);
            panel.Children.Add(_updateButton);
            
            // Starts hidden and is shown only between the start of a click and the end of the
            // operation.
            _cancelDownloadButton = new Button
            {
                Content = "Cancel",
                Width = 70,
                Height = 40,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(244, 67, 54)),  // Modern red
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                BorderBrush = new SolidColorBrush(Color.FromRgb(211, 47, 47)),  // Darker red border
                BorderThickness = new Thickness(1),
                IsVisible = false
            };
            _cancelDownloadButton.Click += CancelDownload_Click;
            Grid.SetColumn(_cancelDownloadButton, 1);
            panel.Children.Add(_cancelDownloadButton);
            
            return panel;
        }
        
        /// <summary>
        /// Runs on every edit, so each keystroke that leaves a non-empty path saves it through
        /// SettingsManager.UpdateGamePath. A save error appears as a red status line instead of
        /// propagating out of the event.
        /// </summary>
        private void OnPathTextChanged(object? sender, TextChangedEventArgs e)
        {
            lock (_uiStateLock)
            {
                try
                {
                    var path = _gamePathTextBox?.Text ?? "";
                    // Clearing the box, for example by selecting all text and deleting it, yields
                    // an empty string. Nothing is saved in that case, so the last non-empty path
                    // stays in settings.
                    if (!string.IsNullOrEmpty(path))
                    {
                        SettingsManager.UpdateGamePath(path);
                    }
                }
                catch (Exception ex)
                {
                    _progressDisplayManager?.UpdateStatus($"Could not save the game path: {ex.Message}", 
                        Color.FromRgb(244, 67, 54));
                }
            }
        }
        
        /// <summary>
        /// This is an async void handler, so exceptions are caught here, because no caller awaits
        /// it. The window is found from the clicked button, and if it has no storage provider the
        /// picker is silently skipped.
        /// </summary>
        private async void BrowseGamePath_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(sender as Button);
                if (topLevel?.StorageProvider == null) return;
                
                var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                {
                    Title = "Select BradeTec Game Directory",
                    AllowMultiple = false
                });
                
                // Cancelling the picker returns an empty list and leaves the box unchanged. With
                // AllowMultiple false, only the first entry is used.
                if (folders.Count > 0)
                {
                    _gamePathTextBox!.Text = folders[0].Path.LocalPath;
                }
            }
            catch (Exception ex)
            {
                _progressDisplayManager?.UpdateStatus($"Error opening folder browser: {ex.Message}", 
                    Color.FromRgb(244, 67, 54));
            }
        }

        
        /// <summary>
        /// Claims the operation under the lock, clears old progress and errors, and awaits the
        /// controller's update run. Whatever happens, the finally block releases the flag and
        /// restores the buttons. The state-change handlers may already have restored them earlier,
        /// and repeating that is harmless.
        /// </summary>
        private async void UpdateButton_Click(object? sender, RoutedEventArgs e)
        {
            // Debounce and re-entrance protection - use both local check and controller check
            bool lockAcquired = false;
            lock (_uiStateLock)
            {
                // Both the view's own flag and the controller's flag are checked. A click while
                // either reports a running operation, including a rerun started from the error
                // panel, is dropped without any message.
                if (_operationInProgress || (_installationController?.IsOperationInProgress == true))
                {
                    // Operation already in progress - ignore this click
                    return;
                }
                // The flag is set before the lock is released, so a second click queued behind
                // this one sees it set and returns.
                _operationInProgress = true;
                lockAcquired = true;
                // Disable buttons immediately while holding lock
                if (_updateButton != null) _updateButton.IsEnabled = false;
                if (_cancelDownloadButton != null) _cancelDownloadButton.IsVisible = true;
            }
            
            if (!lockAcquired)
            {
                // Should not happen, but handle defensively
                return;
            }

            try
            {
                // The text is trimmed, so a pasted URL with surrounding spaces still works. Only a
                // null Text falls back to the default. A box left blank passes an empty string to
                // the controller.
                var updateUrl = _updateUrlTextBox?.Text?.Trim() ?? DEFAULT_UPDATE_URL;
                
                // Reset progress display
                _progressDisplayManager!.ResetProgress();
                // Clears the previous run's error panel before starting. The awaited result is not
                // inspected here, because outcome and state arrive through the controller's
                // events.
                _errorDisplayManager!.HideErrorDetails();
                
                // Use InstallationController to handle the entire process
                var result = await _installationController!.StartInstallationAsync(
                    updateUrl, 
                    InstallationController.OperationType.Update
                );
                
                // Result is handled by the controller events
            }
            catch (Exception ex)
            {
                // Covers failures thrown out of the start call itself. Failures the controller
                // reports come through the StateChanged and OperationCompleted handlers instead.
                _progressDisplayManager?.UpdateStatus($"Error starting update: {ex.Message}", 
                    Color.FromRgb(244, 67, 54));
            }
            finally
            {
                // The await resumes on the UI synchronization context, so these button changes run
                // on the UI thread. They restore the idle layout even if the run threw.
                lock (_uiStateLock)
                {
                    _operationInProgress = false;
                    if (_updateButton != null) _updateButton.IsEnabled = true;
                    if (_cancelDownloadButton != null) _cancelDownloadButton.IsVisible = false;
                }
            }
        }
        
        /// <summary>
        /// Only asks the controller to cancel and shows an orange "Cancelling..." line. The buttons
        /// are reset later, when the Cancelled state event and the click handler's finally block
        /// run.
        /// </summary>
        private void CancelDownload_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Use InstallationController to cancel
                _installationController?.CancelOperation();
                
                _progressDisplayManager?.UpdateStatus("Cancelling...", 
                    Color.FromRgb(255, 152, 0));
            }
            catch (Exception)
            {
                // Swallow cancel errors
            }
        }
        
        /// <summary>
        /// Makes the URL editable and switches it to the brighter editing colours. A yellow status
        /// line then warns that a custom URL is in use.
        /// </summary>
        private void OnUnlockUrlChecked(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Unlock TextBox for editing
                _updateUrlTextBox!.IsReadOnly = false;
                _updateUrlTextBox.Background = new SolidColorBrush(Color.FromRgb(45, 45, 45));
                _updateUrlTextBox.Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240));
                _updateUrlTextBox.BorderBrush = new SolidColorBrush(Color.FromRgb(120, 70, 180));
                
                // Show warning notification
                _progressDisplayManager?.UpdateStatus("⚠️ URL editing is now enabled. Use with caution!", 
                    Color.FromRgb(255, 193, 7));
            }
            catch (Exception)
            {
                // Swallow unlock errors
            }
        }
        
        /// <summary>
        /// Restores the read-only look and puts the default URL back. Unchecking therefore discards
        /// any custom URL instead of keeping it in a locked box.
        /// </summary>
        private void OnUnlockUrlUnchecked(object? sender, RoutedEventArgs e)
        {
            try
            {
                // Lock TextBox back to read-only
                _updateUrlTextBox!.IsReadOnly = true;
                _updateUrlTextBox.Background = new SolidColorBrush(Color.FromRgb(35, 35, 35));
                _updateUrlTextBox.Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180));
                _updateUrlTextBox.BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60));
                
                // Reset to default URL when locking
                _updateUrlTextBox.Text = DEFAULT_UPDATE_URL;
                
                // Show lock notification
                _progressDisplayManager?.UpdateStatus("🔒 URL locked to official server for security.", 
                    Color.FromRgb(76, 175, 80));
            }
            catch (Exception)
            {
                // Swallow lock errors
            }
        }
        
        // Event handlers for InstallationController events
        private void OnDownloadProgressFromController(object? sender, DownloadProgressEventArgs e)
        {
            // Forwards download progress to the progress manager. Display errors are swallowed so
            // they never propagate back into the controller that raised the event.
            try
            {
                _progressDisplayManager?.OnDownloadProgress(e);
            }
            catch (Exception)
            {
                // Swallow display errors
            }
        }
        
        /// <summary>
        /// Forwards extraction progress in the same way as download progress, with display errors
        /// likewise swallowed.
        /// </summary>
        private void OnExtractionProgressFromController(object? sender, ExtractionProgressEventArgs e)
        {
            try
            {
                _progressDisplayManager?.OnExtractionProgress(e);
            }
            catch (Exception)
            {
                // Swallow display errors
            }
        }
        
        /// <summary>
        /// Forwards each retry notice to the progress manager, which decides how to show it.
        /// </summary>
        private void OnRetryAttemptFromController(object? sender, RetryAttemptEventArgs e)
        {
            try
            {
                _progressDisplayManager?.OnRetryAttempt(e);
            }
            catch (Exception)
            {
                // Swallow display errors
            }
        }
        
        /// <summary>
        /// Handles the buttons offered by the error panel. This is async void, so all exceptions
        /// are swallowed here. The rerun cases call UpdateButton_Click without awaiting it, so this
        /// handler finishes as soon as the rerun has been started.
        /// </summary>
        private async void OnErrorActionRequested(object? sender, ErrorActionEventArgs e)
        {
            try
            {
                switch (e.ActionType)
                {
                    case ErrorActionType.RestartAsAdmin:
                        // When RestartAsAdministrator reports success, the window hosting the
                        // update button is closed so only the elevated copy stays open. If the
                        // button is not inside a Window, nothing is closed.
                        if (_permissionService.RestartAsAdministrator())
                        {
                            // Close current application and let it restart with admin rights
                            if (TopLevel.GetTopLevel(_updateButton) is Window window)
                            {
                                window.Close();
                            }
                        }
                        else
                        {
                            _progressDisplayManager?.UpdateStatus("❌ Failed to restart as administrator", 
                                Color.FromRgb(244, 67, 54));
                        }
                        break;
                        
                    case ErrorActionType.KillProcesses:
                        _progressDisplayManager?.UpdateStatus("🔄 Closing conflicting processes...", 
                            Color.FromRgb(255, 193, 7));
                        
                        // The saved settings path is preferred. The text box is used only when
                        // _settings.GamePath is null.
                        var gamePath = _settings.GamePath ?? _gamePathTextBox!.Text;
                        var result = await _permissionService.KillLockingProcessesAsync(gamePath);
                        
                        if (result)
                        {
                            // Waits two seconds after the processes are closed before reporting
                            // success. A false result is shown in red as finding no conflicting
                            // processes.
                            await Task.Delay(2000);
                            _progressDisplayManager?.UpdateStatus("✅ Processes closed successfully", 
                                Color.FromRgb(76, 175, 80));
                        }
                        else
                        {
                            _progressDisplayManager?.UpdateStatus("❌ No conflicting processes found", 
                                Color.FromRgb(244, 67, 54));
                        }
                        break;
                        
                    case ErrorActionType.ClearCacheAndRetry:
                        // Clears the permission service cache, waits half a second, then reruns
                        // the update. The rerun passes through the same guard, so it is ignored if
                        // an operation is still marked as running.
                        _permissionService.ClearCache();
                        await Task.Delay(500);
                        UpdateButton_Click(sender, new RoutedEventArgs());
                        break;
                        
                    case ErrorActionType.RetryOperation:
                        // Waits one second and reruns the update through the normal click path
                        // with a fresh RoutedEventArgs.
                        await Task.Delay(1000);
                        UpdateButton_Click(sender, new RoutedEventArgs());
                        break;
                        
                    // Both actions simply close the error panel.
                    case ErrorActionType.ClearValidation:
                    case ErrorActionType.HideError:
                        _errorDisplayManager?.HideErrorDetails();
                        break;
                }
            }
            catch (Exception)
            {
                // Swallow error action handling errors
            }
        }
        
        /// <summary>
        /// Applies a path picked from the error panel. Setting Text raises TextChanged on this
        /// thread, and the re-entrant lock lets OnPathTextChanged save the path while this lock is
        /// still held. An empty or null path is ignored.
        /// </summary>
        private void OnPathSelectedFromError(object? sender, string path)
        {
            lock (_uiStateLock)
            {
                try
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        _gamePathTextBox!.Text = path;
                        _progressDisplayManager?.UpdateStatus($"📁 Path updated to: {path}", 
                            Color.FromRgb(153, 102, 204));
                    }
                }
                catch (Exception)
                {
                    // Swallow path update errors
                }
            }
        }
        
        /// <summary>
        /// Starting and InProgress only update the display. Failed, Completed, Cancelled and Ready
        /// each clear the flag, re-enable the update button and hide cancel before their own
        /// display steps.
        /// </summary>
        private void OnInstallationStateChanged(object? sender, InstallationController.InstallationStateChangedEventArgs e)
        {
            lock (_uiStateLock)
            {
                try
                {
                    switch (e.State)
                    {
                        case InstallationController.InstallationState.Starting:
                            _progressDisplayManager?.UpdateStatus("🚀 Starting installation...", 
                                Color.FromRgb(255, 193, 7));
                            break;
                        case InstallationController.InstallationState.InProgress:
                            _progressDisplayManager?.StartOperation();
                            break;
                        // The error panel opens only when the controller supplied an ErrorResult.
                        // Otherwise only the buttons are reset.
                        case InstallationController.InstallationState.Failed:
                            _operationInProgress = false;
                            if (_updateButton != null) _updateButton.IsEnabled = true;
                            if (_cancelDownloadButton != null) _cancelDownloadButton.IsVisible = false;
                            // Show error details if available
                            if (e.ErrorResult != null)
                            {
                                _errorDisplayManager?.ShowErrorDetails(e.ErrorResult);
                            }
                            break;
                        case InstallationController.InstallationState.Completed:
                            _operationInProgress = false;
                            if (_updateButton != null) _updateButton.IsEnabled = true;
                            if (_cancelDownloadButton != null) _cancelDownloadButton.IsVisible = false;
                            // A null message leaves the wording to the progress manager.
                            // OnOperationCompleted can later show the controller's own message.
                            _progressDisplayManager?.ShowCompletionMessage(null);
                            break;
                        // Shows the cancelled status, lets the progress manager handle the
                        // cancellation, then clears the progress info and any error panel, in that
                        // order.
                        case InstallationController.InstallationState.Cancelled:
                            _operationInProgress = false;
                            if (_updateButton != null) _updateButton.IsEnabled = true;
                            if (_cancelDownloadButton != null) _cancelDownloadButton.IsVisible = false;
                            _progressDisplayManager?.UpdateStatus("❌ Installation cancelled by user", 
                                Color.FromRgb(255, 152, 0));
                            _progressDisplayManager?.HandleCancellation();
                            // Clear progress info and hide error details after cancellation
                            _progressDisplayManager?.ClearProgressInfo();
                            _errorDisplayManager?.HideErrorDetails();
                            break;
                        // Back to idle: progress is reset to its initial state and the error panel
                        // is hidden.
                        case InstallationController.InstallationState.Ready:
                            _operationInProgress = false;
                            if (_updateButton != null) _updateButton.IsEnabled = true;
                            if (_cancelDownloadButton != null) _cancelDownloadButton.IsVisible = false;
                            _progressDisplayManager?.ResetProgress();
                            _errorDisplayManager?.HideErrorDetails();
                            break;
                    }
                }
                catch (Exception)
                {
                    // Swallow state change handling errors
                }
            }
        }
        
        /// <summary>
        /// Subscribed and detached like the other controller events, but it takes no action on the
        /// status text.
        /// </summary>
        private void OnStatusUpdateFromController(object? sender, string status)
        {
            // ProgressDisplayManager handles status updates internally
            // No additional handling needed here
        }
        
        /// <summary>
        /// Releases the operation and stops the progress display first. It then shows either a
        /// completion message or a red failure line carrying the controller's message.
        /// </summary>
        private void OnOperationCompleted(object? sender, InstallationController.InstallationCompletedEventArgs e)
        {
            lock (_uiStateLock)
            {
                try
                {
                    _operationInProgress = false;
                    if (_updateButton != null) _updateButton.IsEnabled = true;
                    if (_cancelDownloadButton != null) _cancelDownloadButton.IsVisible = false;
                    _progressDisplayManager?.StopOperation();
                    
                    if (e.Success)
                    {
                        _progressDisplayManager?.ShowCompletionMessage($"🎉 {e.Message}");
                    }
                    else
                    {
                        _progressDisplayManager?.UpdateStatus($"❌ Update failed: {e.Message}", 
                            Color.FromRgb(244, 67, 54));
                    }
                }
                catch (Exception)
                {
                    // Swallow operation completion handling errors
                }
            }
        }
        
        /// <summary>
        /// Raised by the progress manager when it sees completion. It clears the flag and stops the
        /// progress display, but leaves the buttons to the controller's state and completion
        /// events.
        /// </summary>
        private void OnProgressCompletionDetected(object? sender, EventArgs e)
        {
            lock (_uiStateLock)
            {
                try
                {
                    _operationInProgress = false;
                    _progressDisplayManager?.StopOperation();
                }
                catch (Exception)
                {
                    // Swallow completion detection errors
                }
            }
        }
        
        /// <summary>
        /// Standard dispose pattern: cleanup runs in Dispose(true) and finalization is suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        protected virtual void Dispose(bool disposing)
        {
            // _disposed makes repeat calls do nothing. A call with disposing false also does
            // nothing.
            if (!_disposed && disposing)
            {
                _disposed = true;
                // Handlers are detached before the helpers are disposed, so no helper event
                // reaches this view during its own teardown. If any step throws, the remaining
                // steps are skipped and the exception is swallowed.
                try
                {
                    // Unsubscribe from TextBox events
                    if (_gamePathTextBox != null)
                    {
                        // Detaches the path box handler so later text changes in a still-displayed
                        // tree no longer save to settings.
                        _gamePathTextBox.TextChanged -= OnPathTextChanged;
                    }
                    
                    // Unsubscribe from checkbox events
                    if (_unlockUrlCheckBox != null)
                    {
                        _unlockUrlCheckBox.Checked -= OnUnlockUrlChecked;
                        _unlockUrlCheckBox.Unchecked -= OnUnlockUrlUnchecked;
                    }

                    // Unsubscribe from InstallationController events
                    if (_installationController != null)
                    {
                        // Mirrors the six controller subscriptions made in InitializeComponents.
                        _installationController.StateChanged -= OnInstallationStateChanged;
                        _installationController.StatusUpdateRequested -= OnStatusUpdateFromController;
                        _installationController.OperationCompleted -= OnOperationCompleted;
                        _installationController.DownloadProgress -= OnDownloadProgressFromController;
                        _installationController.ExtractionProgress -= OnExtractionProgressFromController;
                        _installationController.RetryAttempt -= OnRetryAttemptFromController;
                    }
                    
                    // Unsubscribe from ErrorDisplayManager events
                    if (_errorDisplayManager != null)
                    {
                        // Mirrors the two error manager subscriptions made in
                        // InitializeComponents.
                        _errorDisplayManager.ActionRequested -= OnErrorActionRequested;
                        _errorDisplayManager.PathSelected -= OnPathSelectedFromError;
                    }
                    
                    // Unsubscribe from ProgressDisplayManager events
                    if (_progressDisplayManager != null)
                    {
                        // Mirrors the single progress manager subscription made in
                        // InitializeComponents.
                        _progressDisplayManager.CompletionDetected -= OnProgressCompletionDetected;
                    }
                    
                    // Dispose child components that implement IDisposable
                    _errorDisplayManager?.Dispose();
                    // The helpers are disposed in this order: error display manager, progress
                    // display manager, then the installation controller.
                    _progressDisplayManager?.Dispose();
                    
                    // Dispose InstallationController
                    _installationController?.Dispose();
                }
                catch (Exception)
                {
                    // Swallow disposal errors
                }
            }
        }

    }
}
