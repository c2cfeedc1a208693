/*
 * Builds the installer panel: a folder picker, an installer URL box that is read-only until a
 * checkbox unlocks it, Install and Cancel buttons, and progress and error areas. All download and
 * extraction work goes to an InstallationController. The constructor creates the controller and
 * two display managers and subscribes to their events. CreateContent must run before any handler
 * or RefreshFromSettings touches the control fields. A click on Install sets a busy flag and the
 * button state, awaits the controller, and undoes both in a finally block, while the controller's
 * state and completion events may undo them earlier. _uiStateLock serialises these shared UI
 * writes, and Dispose detaches the controller, manager, path box and checkbox handlers before
 * disposing the three helpers.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Interactivity;
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;
using AlreVik.Desktop.Views.Components;

namespace AlreVik.Desktop.Views
{
    /// <summary>
    /// Not a control itself: it hands out a control tree from CreateContent and holds event
    /// subscriptions on its helpers, which Dispose removes.
    /// </summary>
    public class InstallerView : IDisposable
    {
        /// <summary>
        /// The same instance is passed to the error manager and the controller. The path box starts
        /// from its GamePath, and the kill-processes action reads it first.
        /// </summary>
        private readonly LauncherSettings _settings;
        /// <summary>
        /// Optional and may be null. It is forwarded unchanged to the helpers that persist settings
        /// and is never invoked directly here.
        /// </summary>
        private readonly Action _saveSettingsCallback;
        /// <summary>
        /// Created per view and passed to the controller, so each view gets its own game service
        /// instance.
        /// </summary>
        private readonly GameService _gameService;
        /// <summary>
        /// Shared with both the error manager and the controller, and also called directly for the
        /// restart, kill-processes and clear-cache actions.
        /// </summary>
        private readonly FilePermissionService _permissionService;
        /// <summary>
        /// Makes the detach-and-dispose sequence in Dispose run at most once.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Every write happens under _uiStateLock. Reads through IsOperationInProgress take no
        /// lock, so volatile makes them see the latest write.
        /// </summary>
        private volatile bool _operationInProgress = false;

        /// <summary>
        /// True while this view runs an operation; the main window reads it for Home.
        /// </summary>
        public bool IsOperationInProgress => _operationInProgress;

        // Constants
        private const string DEFAULT_INSTALLER_URL = "https://downloads.example/launcher/client.zip";

        // UI Components
        private TextBox _gamePathTextBox;
        /// <summary>
        /// The trimmed text of this box is the address InstallButton_Click hands to the controller.
        /// It holds the default URL until the checkbox unlocks it.
        /// </summary>
        private TextBox _installerUrlTextBox;
        /// <summary>
        /// Checking it makes the URL box editable. Unchecking it locks the box again and puts back
        /// the default URL, discarding any custom text.
        /// </summary>
        private CheckBox _unlockUrlCheckBox;
        /// <summary>
        /// Disabled exactly while an operation runs. The finally block and the terminal state and
        /// completion handlers re-enable it.
        /// </summary>
        private Button _installButton;
        /// <summary>
        /// Hidden by default and shown only while Install has an operation running. It is hidden
        /// again at the same points where Install is re-enabled.
        /// </summary>
        private Button _cancelDownloadButton;
        
        // Managers
        private ErrorDisplayManager _errorDisplayManager;
        /// <summary>
        /// Receives status lines from most handlers and raises CompletionDetected, which clears the
        /// busy flag ahead of the controller's own events.
        /// </summary>
        private ProgressDisplayManager _progressDisplayManager;
        /// <summary>
        /// Performs the install and reports through six events. Its own IsOperationInProgress is
        /// checked together with the local flag before a new start.
        /// </summary>
        private InstallationController _installationController;

        // Thread safety
        private readonly object _uiStateLock = new object();

        /// <summary>
        /// Settings are required and checked here; the save callback may be null. No controls exist
        /// after construction, only helpers and subscriptions.
        /// </summary>
        public InstallerView(LauncherSettings settings, Action saveSettingsCallback = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _saveSettingsCallback = saveSettingsCallback;
            _gameService = new GameService();
            _permissionService = new FilePermissionService();

            // Must run before CreateContent, because CreateContent asks the progress and error
            // managers for their controls.
            InitializeComponents();
        }

        /// <summary>
        /// Creates the three helpers and wires every event handler this view uses. Each
        /// subscription made here is undone in Dispose.
        /// </summary>
        private void InitializeComponents()
        {
            // Initialize managers
            _errorDisplayManager = new ErrorDisplayManager(_settings, _saveSettingsCallback, _permissionService);
            // ActionRequested carries an ErrorActionType that OnErrorActionRequested maps to
            // restart, kill, cache-clear, retry or hide.
            _errorDisplayManager.ActionRequested += OnErrorActionRequested;
            // Lets the error panel push a newly chosen folder into the path box.
            _errorDisplayManager.PathSelected += OnPathSelectedFromError;

            _progressDisplayManager = new ProgressDisplayManager();
            // Fires on progress completion, possibly before the controller's terminal events, so
            // the busy flag can drop early.
            _progressDisplayManager.CompletionDetected += OnProgressCompletionDetected;

            // Gets the same settings, callback and service instances as this view, so its path and
            // permission checks agree with the ones used here.
            _installationController = new InstallationController(_settings, _saveSettingsCallback, _gameService, _permissionService);
            // All six controller subscriptions below are removed in Dispose before the controller
            // itself is disposed.
            _installationController.StateChanged += OnInstallationStateChanged;
            _installationController.StatusUpdateRequested += OnStatusUpdateFromController;
            _installationController.OperationCompleted += OnOperationCompleted;
            _installationController.DownloadProgress += OnDownloadProgressFromController;
            _installationController.ExtractionProgress += OnExtractionProgressFromController;
            _installationController.RetryAttempt += OnRetryAttemptFromController;
        }

        /// <summary>
        /// Reloads the path box from the static SettingsManager.Settings, not the injected
        /// _settings. A null settings object or a null path gives an empty box. Before
        /// CreateContent the box is null and nothing happens. Setting Text raises TextChanged, so
        /// OnPathTextChanged re-enters _uiStateLock on the same thread. Monitor locks are
        /// reentrant, so this does not deadlock.
        /// </summary>
        public void RefreshFromSettings()
        {
            lock (_uiStateLock)
            {
                try
                {
                    if (_gamePathTextBox != null)
                    {
                        var currentPath = Services.SettingsManager.Settings?.GamePath ?? "";
                        _gamePathTextBox.Text = currentPath;
                    }
                }
                catch
                {
                    // Ignore UI refresh errors
                }
            }
        }

        /// <summary>
        /// Returns a new tree on each call and repoints the control fields to the newest controls.
        /// Children stack top to bottom in the order added below.
        /// </summary>
        public Control CreateContent()
        {
            var mainContainer = CreateMainContainer();
            var stackPanel = new StackPanel { Spacing = 18 };

            stackPanel.Children.Add(CreateTitle());
            stackPanel.Children.Add(CreateGamePathSection());
            stackPanel.Children.Add(CreateInstallerUrlSection());
            stackPanel.Children.Add(CreateDownloadControlsSection());
            // The progress and error controls come from the managers. This view only places them,
            // and their updates go through manager calls.
            stackPanel.Children.Add(_progressDisplayManager.CreateProgressBar());
            stackPanel.Children.Add(_progressDisplayManager.CreateProgressInfoPanel());
            stackPanel.Children.Add(_errorDisplayManager.CreateErrorDetailsPanel());

            mainContainer.Child = stackPanel;
            return mainContainer;
        }

        /// <summary>
        /// Outer frame with a diagonal gradient fill and border. It is purely visual.
        /// </summary>
        private Border CreateMainContainer()
        {
            return new Border
            {
                Background = new LinearGradientBrush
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
                BorderBrush = new LinearGradientBrush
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
                Margin = new Thickness(15),
                Padding = new Thickness(25)
            };
        }

        /// <summary>
        /// Heading text with a horizontal purple gradient.
        /// </summary>
        private TextBlock CreateTitle()
        {
            return new TextBlock
            {
                Text = "INSTALLER",
                FontSize = 28,
                FontWeight = FontWeight.Bold,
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
        }

        /// <summary>
        /// The path box starts from _settings.GamePath, whereas RefreshFromSettings later reads
        /// SettingsManager, so the two sources set the same box.
        /// </summary>
        private Border CreateGamePathSection()
        {
            var section = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 5, 0, 5)
            };

            var panel = new StackPanel { Spacing = 8 };

            panel.Children.Add(new TextBlock
            {
                Text = "Installation Directory",
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204))
            });

            var pathGrid = new Grid();
            // The star column gives the text box all width left after the auto-sized Browse
            // column.
            pathGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            pathGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            _gamePathTextBox = new TextBox
            {
                Text = _settings.GamePath ?? "",
                Margin = new Thickness(0, 0, 10, 0),
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45)),
                Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80)),
                BorderThickness = new Thickness(1),
                Height = 28,
                Padding = new Thickness(6, 4)
            };
            // Subscribed only after the initializer sets Text, so the initial value does not
            // trigger a save through OnPathTextChanged.
            _gamePathTextBox.TextChanged += OnPathTextChanged;
            Grid.SetColumn(_gamePathTextBox, 0);
            pathGrid.Children.Add(_gamePathTextBox);

            var browseButton = new Button
            {
                Content = "Browse",
                Width = 70,
                Height = 28,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(102, 51, 153)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(120, 70, 180)),
                BorderThickness = new Thickness(1)
            };
            browseButton.Click += BrowseGamePath_Click;
            Grid.SetColumn(browseButton, 1);
            pathGrid.Children.Add(browseButton);

            panel.Children.Add(pathGrid);
            section.Child = panel;
            return section;
        }

        /// <summary>
        /// The URL box starts read-only and holds DEFAULT_INSTALLER_URL. Only the checkbox handlers
        /// change that state.
        /// </summary>
        private Border CreateInstallerUrlSection()
        {
            var section = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(90, 90, 90)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 5, 0, 5)
            };

            var panel = new StackPanel { Spacing = 8 };

            // Title
            panel.Children.Add(new TextBlock
            {
                Text = "Installer URL",
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(153, 102, 204))
            });

            // Warning text
            panel.Children.Add(new TextBlock
            {
                Text = "Full game installer URL (locked for security - check below to unlock if instructed by admins):",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                Margin = new Thickness(0, -3, 0, 3)
            });

            // Installer URL textbox (read-only by default)
            _installerUrlTextBox = new TextBox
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
                Padding = new Thickness(6, 4),
                Text = DEFAULT_INSTALLER_URL,
                IsReadOnly = true
            };

            // Added before the checkbox so the lock control sits under the field it governs.
            panel.Children.Add(_installerUrlTextBox);

            // Unlock checkbox
            _unlockUrlCheckBox = new CheckBox
            {
                Content = "⚠️ Allow Custom Installer URL (Advanced Users Only)",
                IsChecked = false,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 193, 7)),
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                Margin = new Thickness(0, 5, 0, 0)
            };
            // Both handlers are detached in Dispose.
            _unlockUrlCheckBox.Checked += OnUnlockUrlChecked;
            _unlockUrlCheckBox.Unchecked += OnUnlockUrlUnchecked;

            panel.Children.Add(_unlockUrlCheckBox);

            // Info text
            var infoText = new TextBlock
            {
                Text = "🔒 Installer URL is locked to the official BradeTec game server for security. Only unlock if specifically instructed by administrators.",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
                FontStyle = FontStyle.Italic
            };
            panel.Children.Add(infoText);

            section.Child = panel;
            return section;
        }

        /// <summary>
        /// Install fills the star column; Cancel stays a fixed 70 wide in the auto column and is
        /// hidden until an operation starts.
        /// </summary>
        private Grid CreateDownloadControlsSection()
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            _installButton = new Button
            {
                Content = "Download & Install Full Game",
                Height = 40,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(120, 70, 180), 0),
                        new GradientStop(Color.FromRgb(102, 51, 153), 0.5),
                        new GradientStop(Color.FromRgb(76, 38, 114), 1)
                    }
                },
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                BorderBrush = new SolidColorBrush(Color.FromRgb(120, 70, 180)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0)
            };
            _installButton.Click += InstallButton_Click;
            Grid.SetColumn(_installButton, 0);
            grid.Children.Add(_installButton);

            // Starts hidden. InstallButton_Click shows it under the lock, and the terminal
            // handlers hide it again.
            _cancelDownloadButton = new Button
            {
                Content = "Cancel",
                Width = 70,
                Height = 40,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(244, 67, 54)),
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                BorderBrush = new SolidColorBrush(Color.FromRgb(211, 47, 47)),
                BorderThickness = new Thickness(1),
                IsVisible = false
            };
            _cancelDownloadButton.Click += CancelDownload_Click;
            Grid.SetColumn(_cancelDownloadButton, 1);
            grid.Children.Add(_cancelDownloadButton);

            return grid;
        }

        // Event Handlers
        private void OnPathTextChanged(object sender, TextChangedEventArgs e)
        {
            // Saves the path on every text change, so each keystroke of a typed path is persisted
            // immediately. Empty text is not saved, so clearing the box leaves the stored path
            // unchanged. A save failure shows in red in the status area instead of throwing from
            // the event.
            lock (_uiStateLock)
            {
                try
                {
                    var path = _gamePathTextBox.Text ?? "";
                    if (!string.IsNullOrEmpty(path))
                    {
                        SettingsManager.UpdateGamePath(path);
                    }
                }
                catch (Exception ex)
                {
                    _progressDisplayManager?.UpdateStatus($"Could not save the game path: {ex.Message}", Color.FromRgb(244, 67, 54));
                }
            }
        }

        /// <summary>
        /// Asks for a single folder through the storage provider of the window hosting the clicked
        /// button. If no window or provider is found, nothing happens. A cancelled picker returns
        /// an empty list, so the box is left alone.
        /// </summary>
        private async void BrowseGamePath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var topLevel = TopLevel.GetTopLevel(sender as Button);
                if (topLevel?.StorageProvider != null)
                {
                    var result = await topLevel.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
                    {
                        Title = "Select Installation Directory",
                        AllowMultiple = false
                    });

                    if (result.Count > 0)
                    {
                        // LocalPath turns the picked folder's file URI into an OS path. Setting
                        // Text triggers OnPathTextChanged, which persists it.
                        _gamePathTextBox.Text = result[0].Path.LocalPath;
                    }
                }
            }
            catch (Exception ex)
            {
                _progressDisplayManager?.UpdateStatus($"Error opening folder browser: {ex.Message}", Color.FromRgb(244, 67, 54));
            }
        }

        /// <summary>
        /// Declared async void because it is an event handler. Every exception is caught inside, so
        /// none escapes to the UI loop. It is also called directly by the retry actions of the
        /// error panel.
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Prevent multiple simultaneous operations
            lock (_uiStateLock)
            {
                // Checks both flags. The local one covers the gap before the controller marks
                // itself busy, and the controller's own flag blocks a second start while it is
                // busy. A blocked click returns without touching the buttons.
                if (_operationInProgress || _installationController?.IsOperationInProgress == true)
                    return;

                // The flag and the buttons change inside the lock, and the lock is released before
                // the await below, because C# does not allow await inside a lock block.
                _operationInProgress = true;
                _installButton.IsEnabled = false;
                _cancelDownloadButton.IsVisible = true;
            }

            try
            {
                // Get installer URL from textbox
                var installerUrl = _installerUrlTextBox.Text?.Trim() ?? DEFAULT_INSTALLER_URL;

                // Reset UI state
                _progressDisplayManager.ResetProgress();
                // Clears the previous run's progress and error panel before a new start.
                _errorDisplayManager.HideErrorDetails();

                // Use installation controller for all operations
                await _installationController.StartInstallationAsync(installerUrl, InstallationController.OperationType.Install);
            }
            catch (Exception ex)
            {
                // Only exceptions thrown out of StartInstallationAsync reach here. Failures the
                // controller reports through StateChanged are shown by OnInstallationStateChanged.
                _progressDisplayManager?.UpdateStatus($"Error starting installation: {ex.Message}", Color.FromRgb(244, 67, 54));
            }
            finally
            {
                // Re-enable UI
                lock (_uiStateLock)
                {
                    // Runs after success, failure or cancellation alike. It writes the same values
                    // as the terminal state handlers, so applying both is harmless.
                    _operationInProgress = false;
                    _installButton.IsEnabled = true;
                    _cancelDownloadButton.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Only asks the controller to cancel. The buttons are reset once the controller reports
        /// the Cancelled state or StartInstallationAsync returns.
        /// </summary>
        private void CancelDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _installationController?.CancelOperation();
                // Shown in orange right away, before the controller confirms.
                _progressDisplayManager?.UpdateStatus("Cancelling...", Color.FromRgb(255, 152, 0));
            }
            catch
            {
                // Ignore cancellation errors
            }
        }

        /// <summary>
        /// Makes the URL box editable and restyles it to match the editable path box, with a purple
        /// border as a cue. The warning goes to the shared status line.
        /// </summary>
        private void OnUnlockUrlChecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Enable URL editing
                _installerUrlTextBox.IsReadOnly = false;
                _installerUrlTextBox.Background = new SolidColorBrush(Color.FromRgb(45, 45, 45));
                _installerUrlTextBox.Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240));
                _installerUrlTextBox.BorderBrush = new SolidColorBrush(Color.FromRgb(153, 102, 204));

                // Show warning
                _progressDisplayManager?.UpdateStatus("⚠️ Installer URL editing is now enabled. Use with caution!", Color.FromRgb(255, 193, 7));
            }
            catch
            {
                // Ignore UI errors
            }
        }

        /// <summary>
        /// Puts the locked styling back and overwrites the box with DEFAULT_INSTALLER_URL, so a
        /// custom address never survives unchecking.
        /// </summary>
        private void OnUnlockUrlUnchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Restore default URL and lock field
                _installerUrlTextBox.IsReadOnly = true;
                _installerUrlTextBox.Background = new SolidColorBrush(Color.FromRgb(35, 35, 35));
                _installerUrlTextBox.Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180));
                _installerUrlTextBox.BorderBrush = new SolidColorBrush(Color.FromRgb(60, 60, 60));
                _installerUrlTextBox.Text = DEFAULT_INSTALLER_URL;

                // Show info message
                _progressDisplayManager?.UpdateStatus($"🔒 Installer URL locked to official server for security.", Color.FromRgb(153, 102, 204));
            }
            catch
            {
                // Ignore UI errors
            }
        }

        // Progress event handlers - delegate to progress display manager
        private void OnDownloadProgressFromController(object sender, DownloadProgressEventArgs e)
        {
            try
            {
                // Forwards controller progress to the display manager. The catch keeps a display
                // failure from propagating back into the controller that raised the event.
                _progressDisplayManager?.OnDownloadProgress(e);
            }
            catch
            {
                // Ignore progress event errors
            }
        }

        private void OnExtractionProgressFromController(object sender, ExtractionProgressEventArgs e)
        {
            try
            {
                // Same forwarding for extraction progress, with display errors contained here.
                _progressDisplayManager?.OnExtractionProgress(e);
            }
            catch
            {
                // Ignore progress event errors
            }
        }

        private void OnRetryAttemptFromController(object sender, RetryAttemptEventArgs e)
        {
            try
            {
                // Same forwarding for retry notices from the controller.
                _progressDisplayManager?.OnRetryAttempt(e);
            }
            catch
            {
                // Ignore retry event errors
            }
        }

        // Error handling
        private async void OnErrorActionRequested(object sender, ErrorActionEventArgs e)
        {
            // Handle error actions from the error display manager
            try
            {
                // Async void handler. Every branch runs inside the try, so a failing action is
                // silently dropped rather than thrown into the error panel's event raise.
                switch (e.ActionType)
                {
                    case ErrorActionType.RestartAsAdmin:
                        // On a successful relaunch, the window containing the install button is
                        // closed. If the button is not attached to a Window, nothing is closed.
                        if (_permissionService.RestartAsAdministrator())
                        {
                            // Close current instance
                            if (TopLevel.GetTopLevel(_installButton) is Avalonia.Controls.Window window)
                            {
                                window.Close();
                            }
                        }
                        else
                        {
                            _progressDisplayManager?.UpdateStatus("❌ Failed to restart as administrator", Color.FromRgb(244, 67, 54));
                        }
                        break;

                    case ErrorActionType.KillProcesses:
                        _progressDisplayManager?.UpdateStatus("🔄 Closing conflicting processes...", Color.FromRgb(255, 193, 7));
                        // Prefers the stored path. The box text is used only when GamePath is
                        // null, not when it is empty.
                        var gamePath = _settings.GamePath ?? _gamePathTextBox.Text;
                        var killed = await _permissionService.KillLockingProcessesAsync(gamePath);
                        
                        if (killed)
                        {
                            // Waits 2000 ms after the processes are killed before reporting
                            // success.
                            await Task.Delay(2000);
                            _progressDisplayManager?.UpdateStatus("✅ Processes closed successfully", Color.FromRgb(76, 175, 80));
                        }
                        else
                        {
                            _progressDisplayManager?.UpdateStatus("❌ No conflicting processes found", Color.FromRgb(244, 67, 54));
                        }
                        break;

                    case ErrorActionType.ClearCacheAndRetry:
                        _permissionService.ClearCache();
                        await Task.Delay(500);
                        // Not awaited. InstallButton_Click runs synchronously up to its first
                        // await, then this case ends. Its busy guard stops a second start if an
                        // operation is still running.
                        InstallButton_Click(sender, new RoutedEventArgs());
                        break;

                    case ErrorActionType.RetryOperation:
                        await Task.Delay(1000);
                        // Same re-entry into the Install path as the cache-clear case, after a
                        // 1000 ms pause and without clearing anything.
                        InstallButton_Click(sender, new RoutedEventArgs());
                        break;

                    // Both action types only hide the error panel.
                    case ErrorActionType.ClearValidation:
                    case ErrorActionType.HideError:
                        _errorDisplayManager?.HideErrorDetails();
                        break;
                }
            }
            catch
            {
                // Ignore errors in error handling
            }
        }

        /// <summary>
        /// Empty or null paths from the error panel are ignored. Setting Text triggers
        /// OnPathTextChanged on this thread, which re-enters the reentrant lock and saves the path.
        /// </summary>
        private void OnPathSelectedFromError(object sender, string path)
        {
            // Handle path selection from error display manager
            lock (_uiStateLock)
            {
                try
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        _gamePathTextBox.Text = path;
                        _progressDisplayManager?.UpdateStatus($"📁 Path updated to: {path}", Color.FromRgb(153, 102, 204));
                    }
                }
                catch
                {
                    // Ignore path selection errors
                }
            }
        }

        // Installation event handlers
        private void OnInstallationStateChanged(object sender, InstallationController.InstallationStateChangedEventArgs e)
        {
            // Handle installation state changes
            lock (_uiStateLock)
            {
                try
                {
                    // Starting and InProgress only update the display. The other four states end
                    // the operation and reset the flag and buttons, just as the finally block in
                    // InstallButton_Click does.
                    switch (e.State)
                    {
                        case InstallationController.InstallationState.Starting:
                            _progressDisplayManager?.UpdateStatus("🚀 Starting installation...", Color.FromRgb(255, 193, 7));
                            break;

                        case InstallationController.InstallationState.InProgress:
                            // Starts the progress display's operation mode; StopOperation ends it
                            // in the completion handlers.
                            _progressDisplayManager?.StartOperation();
                            break;

                        case InstallationController.InstallationState.Failed:
                            // Failed resets the buttons. The error panel opens only when the
                            // controller supplies an ErrorResult.
                            _operationInProgress = false;
                            _installButton.IsEnabled = true;
                            _cancelDownloadButton.IsVisible = false;
                            if (e.ErrorResult != null)
                            {
                                _errorDisplayManager?.ShowErrorDetails(e.ErrorResult);
                            }
                            break;

                        case InstallationController.InstallationState.Completed:
                            _operationInProgress = false;
                            _installButton.IsEnabled = true;
                            _cancelDownloadButton.IsVisible = false;
                            // Completed also raises a completion message here, in addition to any
                            // shown by OnOperationCompleted.
                            _progressDisplayManager?.ShowCompletionMessage(null);
                            break;

                        case InstallationController.InstallationState.Cancelled:
                            _operationInProgress = false;
                            _installButton.IsEnabled = true;
                            _cancelDownloadButton.IsVisible = false;
                            // Cancellation clears the progress info and hides any error panel left
                            // from earlier, so only the orange cancel notice remains.
                            _progressDisplayManager?.UpdateStatus("❌ Installation cancelled by user", Color.FromRgb(255, 152, 0));
                            _progressDisplayManager?.HandleCancellation();
                            _progressDisplayManager?.ClearProgressInfo();
                            _errorDisplayManager?.HideErrorDetails();
                            break;

                        case InstallationController.InstallationState.Ready:
                            // Ready returns the view to idle and clears both the progress and
                            // error areas.
                            _operationInProgress = false;
                            _installButton.IsEnabled = true;
                            _cancelDownloadButton.IsVisible = false;
                            _progressDisplayManager?.ResetProgress();
                            _errorDisplayManager?.HideErrorDetails();
                            break;

                    }
                }
                catch
                {
                    // Ignore state change errors
                }
            }
        }

        private void OnStatusUpdateFromController(object sender, string status)
        {
        }

        /// <summary>
        /// Runs for both outcomes. It stops the progress display first, then shows a celebratory
        /// completion message on success or a red failure line carrying the controller's message.
        /// </summary>
        private void OnOperationCompleted(object sender, InstallationController.InstallationCompletedEventArgs e)
        {
            // Handle operation completion
            lock (_uiStateLock)
            {
                try
                {
                    _operationInProgress = false;
                    _installButton.IsEnabled = true;
                    _cancelDownloadButton.IsVisible = false;
                    _progressDisplayManager?.StopOperation();

                    if (e.Success)
                    {
                        _progressDisplayManager?.ShowCompletionMessage($"🎉 {e.Message}");
                    }
                    else
                    {
                        _progressDisplayManager?.UpdateStatus($"❌ Installation failed: {e.Message}", Color.FromRgb(244, 67, 54));
                    }
                }
                catch
                {
                    // Ignore completion handler errors
                }
            }
        }

        /// <summary>
        /// Clears only the busy flag and stops the progress display, so IsOperationInProgress reads
        /// false at once. The Install and Cancel buttons stay as they are until a terminal state,
        /// OnOperationCompleted or the finally block resets them.
        /// </summary>
        private void OnProgressCompletionDetected(object sender, EventArgs e)
        {
            // Handle immediate completion detection for UI responsiveness
            lock (_uiStateLock)
            {
                try
                {
                    _operationInProgress = false;
                    _progressDisplayManager?.StopOperation();
                }
                catch
                {
                    // Ignore completion detection errors
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern. Dispose(true) does the work, and finalization is suppressed
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Dispose(false) does nothing, and _disposed is set before any step so a second call,
            // or a call after a throw below, is skipped.
            if (!_disposed && disposing)
            {
                _disposed = true;
                try
                {
                    // Unsubscribe from events
                    if (_gamePathTextBox != null)
                    {
                        // Control handlers are detached only when CreateContent has created the
                        // controls; otherwise these fields are still null.
                        _gamePathTextBox.TextChanged -= OnPathTextChanged;
                    }

                    if (_unlockUrlCheckBox != null)
                    {
                        _unlockUrlCheckBox.Checked -= OnUnlockUrlChecked;
                        _unlockUrlCheckBox.Unchecked -= OnUnlockUrlUnchecked;
                    }

                    // Unsubscribe from installation controller events  
                    if (_installationController != null)
                    {
                        _installationController.StateChanged -= OnInstallationStateChanged;
                        _installationController.StatusUpdateRequested -= OnStatusUpdateFromController;
                        _installationController.OperationCompleted -= OnOperationCompleted;
                        _installationController.DownloadProgress -= OnDownloadProgressFromController;
                        _installationController.ExtractionProgress -= OnExtractionProgressFromController;
                        _installationController.RetryAttempt -= OnRetryAttemptFromController;
                    }

                    // Unsubscribe from manager events
                    if (_errorDisplayManager != null)
                    {
                        _errorDisplayManager.ActionRequested -= OnErrorActionRequested;
                        _errorDisplayManager.PathSelected -= OnPathSelectedFromError;
                    }

                    if (_progressDisplayManager != null)
                    {
                        _progressDisplayManager.CompletionDetected -= OnProgressCompletionDetected;
                    }

                    // Dispose managers
                    _errorDisplayManager?.Dispose();
                    _progressDisplayManager?.Dispose();
                    _installationController?.Dispose();
                }
                catch
                {
                    // Ignore disposal errors
                }
            }
        }
    }
}
