/*
 * Builds and refreshes an Avalonia panel that explains a failed update, described by an
 * UpdateResult, and turns the user's clicks into events for the host. CreateErrorDetailsPanel must
 * run first: it builds the hidden outer border, its empty inner stack and the two reusable action
 * buttons, and returns the border for the host to place in its layout. Each ShowErrorDetails call
 * clears the inner stack, rebuilds it from the result while reusing the same button and path-panel
 * instances, and then makes the border visible. Clicks never act directly: they raise
 * ActionRequested with an ErrorActionType, or PathSelected with the chosen path, and the host
 * decides what happens.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Linq;
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;

namespace AlreVik.Desktop.Views.Components
{
    /// <summary>
    /// Handles error UI creation, display, and user interactions
    /// </summary>
    public class ErrorDisplayManager : IDisposable
    {
        /// <summary>
        /// Held from construction; within this class they are only stored, not read.
        /// </summary>
        private readonly LauncherSettings _settings;
        /// <summary>
        /// Not null-checked, unlike the other two constructor arguments, so it may be null.
        /// </summary>
        private readonly Action _saveSettingsCallback;
        /// <summary>
        /// Rejected when null by the constructor, like the settings object.
        /// </summary>
        private readonly FilePermissionService _permissionService;
        
        // Error UI controls
        private Border? _errorDetailsBorder;
        /// <summary>
        /// Inner stack whose children are wiped and rebuilt on every ShowErrorDetails call; the
        /// outer border keeps it as its only child.
        /// </summary>
        private StackPanel? _errorDetailsPanel;
        /// <summary>
        /// Created once and reused across every error shown; its Tag carries the UpdateResult that
        /// OnPrimaryActionClick reads back.
        /// </summary>
        private Button? _primaryActionButton;
        /// <summary>
        /// Created once and reused; shown instead of the primary button whenever the result asks
        /// for a restart.
        /// </summary>
        private Button? _restartAsAdminButton;
        /// <summary>
        /// Reused across calls but only attached to the inner stack when a result has suggested
        /// paths, so it may have no parent at all.
        /// </summary>
        private StackPanel? _suggestedPathsPanel;
        
        // Event handling
        public event EventHandler<ErrorActionEventArgs>? ActionRequested;
        /// <summary>
        /// Raised with the Tag string of a clicked suggested-path button, never with an empty
        /// string.
        /// </summary>
        public event EventHandler<string>? PathSelected;
        public event EventHandler<string>? StatusUpdateRequested;
        
        /// <summary>
        /// Set on the first disposing call so that repeated Dispose calls do nothing.
        /// </summary>
        private bool _disposed = false;
        
        /// <summary>
        /// Throws ArgumentNullException for a null settings object or permission service; no UI is
        /// built here, that waits for CreateErrorDetailsPanel.
        /// </summary>
        public ErrorDisplayManager(LauncherSettings settings, Action saveSettingsCallback, FilePermissionService permissionService)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _saveSettingsCallback = saveSettingsCallback;
            _permissionService = permissionService ?? throw new ArgumentNullException(nameof(permissionService));
        }
        
        #region Error UI Creation
        
        /// <summary>
        /// Creates the enhanced error details panel with all UI components
        /// </summary>
        public Border CreateErrorDetailsPanel()
        {
            // Starts hidden; only ShowErrorDetails makes it visible, after the content has been
            // rebuilt.
            _errorDetailsBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(60, 35, 35)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(244, 67, 54)),
                BorderThickness = new Thickness(2),
                Padding = new Thickness(15),
                Margin = new Thickness(0, 10, 0, 0),
                CornerRadius = new CornerRadius(5),
                IsVisible = false
            };
            
            // Left empty here; ShowErrorDetails fills it, and its null check treats a missing
            // stack as "panel not created yet".
            _errorDetailsPanel = new StackPanel { Spacing = 12 };
            
            // Create action buttons
            CreateActionButtons();
            
            // Create suggested paths panel
            _suggestedPathsPanel = new StackPanel { Spacing = 5, IsVisible = false };
            
            // The path panel and action buttons are not added here; they join the stack only when
            // a shown result needs them.
            _errorDetailsBorder.Child = _errorDetailsPanel;
            
            // Callers must keep this instance in their layout, because later calls update it in
            // place rather than returning a new border.
            return _errorDetailsBorder;
        }
        
        /// <summary>
        /// Shows enhanced error details with appropriate actions
        /// </summary>
        public void ShowErrorDetails(UpdateResult result)
        {
            // An exception anywhere in the rebuild is caught and ignored, so the border keeps
            // whatever visibility it had and the stack may be left partly filled.
            try
            {
                // Returns silently if CreateErrorDetailsPanel has not been called yet.
                if (_errorDetailsPanel == null || _errorDetailsBorder == null)
                    return;
                
                // Clearing removes the previous action-button row, but the reused buttons remain
                // children of that detached row, which is why the next steps detach them.
                _errorDetailsPanel.Children.Clear();
                
                // Detach reused buttons to prevent "already has parent" error
                RemoveButtonFromParent(_primaryActionButton);
                // Avalonia refuses to add a control that already has a parent, so without these
                // detaches the second error shown would fail when the buttons are added again.
                RemoveButtonFromParent(_restartAsAdminButton);
                
                // Detach the suggested paths panel as well
                RemovePanelFromParent(_suggestedPathsPanel);
                
                // Add error title with icon
                var titlePanel = CreateErrorTitle(result);
                // Children are appended in a fixed order: title, message, suggested actions,
                // button row, paths, processes, technical details.
                _errorDetailsPanel.Children.Add(titlePanel);
                
                // Add error message
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    // The message is skipped when it is null or empty, leaving the title directly
                    // above the next section.
                    _errorDetailsPanel.Children.Add(new TextBlock
                    {
                        Text = result.ErrorMessage,
                        FontSize = 13,
                        Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 200)),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 10)
                    });
                }
                
                // Add suggested actions
                if (result.SuggestedActions?.Length > 0)
                {
                    // The Length > 0 test is false for a null array as well, so null and empty
                    // lists both add nothing.
                    AddSuggestedActions(result.SuggestedActions);
                }
                
                // Add action buttons (they will be added to the panel)
                var actionPanel = CreateActionButtonsPanel(result);
                // The row holds at most one button, because the primary button is suppressed
                // whenever the restart button is shown; an empty row is left out so it adds no top
                // margin.
                if (actionPanel.Children.Count > 0)
                {
                    _errorDetailsPanel.Children.Add(actionPanel);
                }
                
                // Add suggested paths if provided
                if (result.SuggestedPaths?.Length > 0)
                {
                    // Added after the button row; the path panel is reattached here because the
                    // earlier Clear removed it from the stack.
                    ShowSuggestedPaths(result.SuggestedPaths);
                }
                
                // Add processes to kill if provided
                if (result.ShowProcessKiller && result.ProcessesToClose?.Length > 0)
                {
                    // Needs both the ShowProcessKiller flag and a non-empty list; either one alone
                    // shows nothing.
                    ShowProcessesToClose(result.ProcessesToClose);
                }
                
                // Add technical details
                if (!string.IsNullOrEmpty(result.TechnicalDetails))
                {
                    // The expander starts collapsed by default, so long details do not push the
                    // other sections down.
                    AddTechnicalDetails(result.TechnicalDetails);
                }
                
                // Make the panel visible
                _errorDetailsBorder.IsVisible = true;
            }
            catch (Exception)
            {
                // Fail silently for UI issues
            }
        }
        
        /// <summary>
        /// Hides the error details panel
        /// </summary>
        public void HideErrorDetails()
        {
            // Hiding only changes visibility; the children stay in place until the next
            // ShowErrorDetails rebuilds them.
            if (_errorDetailsBorder != null)
            {
                _errorDetailsBorder.IsVisible = false;
            }
            
            // These inner controls are hidden too, and CreateActionButtonsPanel sets their
            // visibility again on the next show.
            if (_primaryActionButton != null) _primaryActionButton.IsVisible = false;
            if (_restartAsAdminButton != null) _restartAsAdminButton.IsVisible = false;
            if (_suggestedPathsPanel != null) _suggestedPathsPanel.IsVisible = false;
        }
        
        /// <summary>
        /// Gets error type color for UI display
        /// </summary>
        public static Color GetColorForErrorType(UpdateErrorType errorType)
        {
            // Maps an error type to an accent colour; FileCorruption and every unlisted type share
            // the same red (244, 67, 54) that the panel border uses.
            return errorType switch
            {
                UpdateErrorType.PermissionDenied => Color.FromRgb(255, 193, 7),      // Amber
                UpdateErrorType.ProcessConflict => Color.FromRgb(255, 152, 0),       // Orange
                UpdateErrorType.NetworkError => Color.FromRgb(33, 150, 243),         // Blue
                UpdateErrorType.InsufficientDiskSpace => Color.FromRgb(156, 39, 176), // Purple
                UpdateErrorType.InvalidPath => Color.FromRgb(255, 87, 34),           // Deep Orange
                UpdateErrorType.FileCorruption => Color.FromRgb(244, 67, 54),        // Red
                _ => Color.FromRgb(244, 67, 54)                                      // Default Red
            };
        }
        
        #endregion
        
        #region Private UI Methods
        
        /// <summary>
        /// Creates the action buttons (primary and restart as admin)
        /// </summary>
        private void CreateActionButtons()
        {
            // Primary action button
            _primaryActionButton = new Button
            {
                Height = 35,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                BorderBrush = new SolidColorBrush(Color.FromRgb(56, 142, 60)),
                BorderThickness = new Thickness(1),
                IsVisible = false
            };
            // Subscribed once here and removed in Dispose, since the same button instance lives
            // for the manager's lifetime.
            _primaryActionButton.Click += OnPrimaryActionClick;
            
            // Restart as admin button
            _restartAsAdminButton = new Button
            {
                Content = "🛡️ Restart as Administrator",
                Height = 35,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                BorderBrush = new SolidColorBrush(Color.FromRgb(230, 130, 0)),
                BorderThickness = new Thickness(1),
                IsVisible = false
            };
            // Same single subscription as the primary button, also removed in Dispose.
            _restartAsAdminButton.Click += OnRestartAsAdminClick;
        }
        
        /// <summary>
        /// Creates the error title with icon
        /// </summary>
        private StackPanel CreateErrorTitle(UpdateResult result)
        {
            // Horizontal row holding the icon text and the title, both taken straight from the
            // result.
            var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 10) };
            
            // The icon is rendered as text, so an emoji string from the result displays at font
            // size 20.
            titlePanel.Children.Add(new TextBlock
            {
                Text = result.IconEmoji,
                FontSize = 20,
                VerticalAlignment = VerticalAlignment.Center
            });
            
            // The title is bold and larger than the message text below it.
            titlePanel.Children.Add(new TextBlock
            {
                Text = result.UserFriendlyTitle,
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 220, 220)),
                VerticalAlignment = VerticalAlignment.Center
            });
            
            return titlePanel;
        }
        
        /// <summary>
        /// Adds suggested actions list
        /// </summary>
        private void AddSuggestedActions(string[] actions)
        {
            // Callers only reach this after CreateErrorDetailsPanel, so the inner stack is assumed
            // to exist.
            _errorDetailsPanel!.Children.Add(new TextBlock
            {
                Text = "What you can do:",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(200, 255, 200)),
                Margin = new Thickness(0, 5, 0, 5)
            });
            
            // One bullet line per action in array order; for two actions the stack gains three
            // children, a header and two bullets.
            foreach (var action in actions)
            {
                // Each bullet wraps and is indented 10 units so it lines up under the header.
                _errorDetailsPanel.Children.Add(new TextBlock
                {
                    Text = $"• {action}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Margin = new Thickness(10, 0, 0, 2)
                });
            }
        }
        
        /// <summary>
        /// Creates the action buttons panel
        /// </summary>
        private StackPanel CreateActionButtonsPanel(UpdateResult result)
        {
            // A new row is built on each show; only the two buttons inside it are reused.
            var actionButtonsPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal, 
                Spacing = 10, 
                Margin = new Thickness(0, 15, 0, 0) 
            };
            
            // Primary action button (if not restart)
            if (!string.IsNullOrEmpty(result.PrimaryAction) && !result.ShowRestartButton)
            {
                // The caption comes from the result, so the same button can read differently for
                // each error.
                _primaryActionButton!.Content = result.PrimaryAction;
                // Stores the whole result so the click handler can choose an action from its error
                // type.
                _primaryActionButton.Tag = result;
                // Visibility is set explicitly because HideErrorDetails may have hidden this
                // button earlier.
                _primaryActionButton.IsVisible = true;
                // Safe to add only because ShowErrorDetails detached the button from its previous
                // row first.
                actionButtonsPanel.Children.Add(_primaryActionButton);
            }
            else
            {
                // Reached when the action text is empty or a restart is requested; the button then
                // stays out of the row.
                _primaryActionButton!.IsVisible = false;
            }
            
            // Restart as admin button
            if (result.ShowRestartButton)
            {
                // Shown only on the result's request and then always added, whatever the primary
                // action text says.
                _restartAsAdminButton!.IsVisible = true;
                actionButtonsPanel.Children.Add(_restartAsAdminButton);
            }
            else
            {
                // Hidden and left out of the row when no restart is requested.
                _restartAsAdminButton!.IsVisible = false;
            }
            
            // The caller adds the row only if it holds a button.
            return actionButtonsPanel;
        }
        
        /// <summary>
        /// Shows suggested paths panel
        /// </summary>
        private void ShowSuggestedPaths(string[] paths)
        {
            // Callers already ensure a non-empty array, so this return is only a guard.
            if (paths?.Length == 0) return;
            
            // Clear any existing children first
            _suggestedPathsPanel!.Children.Clear();
            
            // The panel stays hidden while its header and buttons are rebuilt and is shown again
            // once they are in place.
            _suggestedPathsPanel.IsVisible = false;
            
            // Header first, so the panel holds the header followed by at most four path buttons.
            _suggestedPathsPanel.Children.Add(new TextBlock
            {
                Text = "Recommended locations:",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(200, 255, 200)),
                Margin = new Thickness(0, 10, 0, 5)
            });
            
            // Only the first four entries are used: given six paths, the panel ends up with the
            // header and four buttons, five children in all.
            foreach (var path in paths.Take(4)) // Limit to 4 suggestions
            {
                // A new button is built per path and per show; its Tag holds the raw path without
                // the folder icon added to Content.
                var pathButton = new Button
                {
                    Content = $"📁 {path}",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Height = 30,
                    Margin = new Thickness(0, 2),
                    Background = new SolidColorBrush(Color.FromRgb(70, 70, 70)),
                    Foreground = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                    BorderThickness = new Thickness(1),
                    Tag = path
                };
                
                // The click handler reads the path back from the sender's Tag, so one handler
                // serves every path button.
                pathButton.Click += OnSuggestedPathClick;
                _suggestedPathsPanel.Children.Add(pathButton);
            }
            
            // Made visible before attaching, so it appears as soon as it joins the stack.
            _suggestedPathsPanel.IsVisible = true;
            
            // Only add if not already in the panel
            if (_suggestedPathsPanel.Parent != _errorDetailsPanel)
            {
                // After the Clear in ShowErrorDetails the panel's parent is no longer the stack,
                // so in that flow it is appended here after the button row.
                _errorDetailsPanel!.Children.Add(_suggestedPathsPanel);
            }
        }
        
        /// <summary>
        /// Shows processes that need to be closed
        /// </summary>
        private void ShowProcessesToClose(string[] processes)
        {
            // Guard only; the caller already requires a non-empty list and the process-killer
            // flag.
            if (processes?.Length == 0) return;
            
            // Header and process lines go straight into the inner stack, not into a sub-panel, so
            // the next Clear removes them.
            _errorDetailsPanel!.Children.Add(new TextBlock
            {
                Text = "Close these programs:",
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 220, 100)),
                Margin = new Thickness(0, 10, 0, 5)
            });
            
            // Each name is listed as given, one line per entry, with no limit on how many are
            // shown.
            foreach (var process in processes)
            {
                _errorDetailsPanel.Children.Add(new TextBlock
                {
                    Text = $"🔄 {process}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(255, 200, 100)),
                    Margin = new Thickness(10, 2, 0, 2)
                });
            }
            
            // A fresh button is built on each show, unlike the two reused action buttons.
            var killButton = new Button
            {
                Content = "⚡ Close Programs Automatically",
                Height = 30,
                Background = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
                Foreground = Brushes.White,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(0, 5, 0, 0)
            };
            // The handler raises KillProcesses with a null result, so the event itself does not
            // carry the process names listed above.
            killButton.Click += OnKillProcessesClick;
            
            _errorDetailsPanel.Children.Add(killButton);
        }
        
        /// <summary>
        /// Adds technical details expander
        /// </summary>
        private void AddTechnicalDetails(string technicalDetails)
        {
            // A monospace font keeps aligned technical text readable; the expander's text block
            // wraps long lines.
            var expander = new Expander
            {
                Header = "Technical Details",
                Margin = new Thickness(0, 10, 0, 0),
                Content = new TextBlock
                {
                    Text = technicalDetails,
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    FontFamily = new FontFamily("Consolas, monospace")
                }
            };
            
            // Always the last section added, so it appears at the bottom of the panel.
            _errorDetailsPanel!.Children.Add(expander);
        }
        
        #region Parent Removal Methods
        
        /// <summary>
        /// Safely removes a button from its current parent before reusing it
        /// </summary>
        private void RemoveButtonFromParent(Button? button)
        {
            // A failed removal is ignored, letting the rebuild continue; a later add may then
            // still fail and be caught by ShowErrorDetails.
            try
            {
                // Does nothing for a null button or one whose parent is not a Panel, such as a
                // button that was never added.
                if (button?.Parent is Panel parentPanel)
                {
                    // Removes the button from the orphaned action row left behind by the previous
                    // show.
                    parentPanel.Children.Remove(button);
                }
            }
            catch (Exception)
            {
                // Continue if removal fails
            }
        }
        
        /// <summary>
        /// Safely removes a panel from its current parent before reusing it
        /// </summary>
        private void RemovePanelFromParent(StackPanel? panel)
        {
            // Failures are ignored here for the same reason as with the buttons.
            try
            {
                // A panel that was never attached, or that the earlier Clear already detached, has
                // no Panel parent and is left alone.
                if (panel?.Parent is Panel parentPanel)
                {
                    // Leaves the panel free to be added again in ShowSuggestedPaths.
                    parentPanel.Children.Remove(panel);
                }
            }
            catch (Exception)
            {
                // Continue if removal fails
            }
        }
        
        #endregion
        
        #endregion
        
        #region Event Handlers
        
        /// <summary>
        /// Handles primary action button click
        /// </summary>
        private async void OnPrimaryActionClick(object? sender, RoutedEventArgs e)
        {
            // Exceptions from the host's handlers are also caught here, so a failing subscriber
            // does not leave this event handler.
            try
            {
                // Reads the result from the reused button's Tag instead of the sender; with no
                // result stored the click does nothing.
                var result = _primaryActionButton?.Tag as UpdateResult;
                if (result == null) return;
                
                // Determine action based on error type
                var actionType = DetermineActionType(result);
                
                // Raise event for the host to handle
                ActionRequested?.Invoke(this, new ErrorActionEventArgs(actionType, result));
            }
            catch (Exception)
            {
                // Continue if event handling fails
            }
        }
        
        /// <summary>
        /// Handles restart as admin button click
        /// </summary>
        private async void OnRestartAsAdminClick(object? sender, RoutedEventArgs e)
        {
            // Carries no result, so handlers must not expect Result to be set for this action.
            ActionRequested?.Invoke(this, new ErrorActionEventArgs(ErrorActionType.RestartAsAdmin, null));
        }
        
        /// <summary>
        /// Handles suggested path button click
        /// </summary>
        private async void OnSuggestedPathClick(object? sender, RoutedEventArgs e)
        {
            // Exceptions thrown by PathSelected subscribers are swallowed along with any others.
            try
            {
                // Pattern match reads the path from the clicked button's Tag, so it works for any
                // button built in ShowSuggestedPaths.
                if (sender is Button button && button.Tag is string path && !string.IsNullOrEmpty(path))
                {
                    PathSelected?.Invoke(this, path);
                }
            }
            catch (Exception)
            {
                // Continue if event handling fails
            }
        }
        
        /// <summary>
        /// Handles kill processes button click
        /// </summary>
        private async void OnKillProcessesClick(object? sender, RoutedEventArgs e)
        {
            // Raised with a null result whatever error is shown.
            ActionRequested?.Invoke(this, new ErrorActionEventArgs(ErrorActionType.KillProcesses, null));
        }
        
        /// <summary>
        /// Determines the appropriate action type based on error result
        /// </summary>
        private ErrorActionType DetermineActionType(UpdateResult result)
        {
            // A NetworkError whose CanRetry is false matches no case and falls through to
            // HideError, as do unlisted types; InvalidPath and PermissionDenied both map to
            // ClearValidation.
            return result.ErrorType switch
            {
                UpdateErrorType.ProcessConflict => ErrorActionType.KillProcesses,
                UpdateErrorType.NetworkError when result.CanRetry => ErrorActionType.RetryOperation,
                UpdateErrorType.FileCorruption => ErrorActionType.ClearCacheAndRetry,
                UpdateErrorType.InvalidPath => ErrorActionType.ClearValidation,
                UpdateErrorType.PermissionDenied => ErrorActionType.ClearValidation,
                _ => ErrorActionType.HideError
            };
        }
        
        #endregion
        
        #region Disposal
        
        /// <summary>
        /// Suppressing finalization is standard for the dispose pattern even though no finalizer
        /// appears here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Work is done only for a disposing call; a call with false leaves the flag and the
        /// handlers unchanged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The flag is set before cleanup, so a failure in the try block still marks the
            // manager as disposed.
            if (!_disposed && disposing)
            {
                // Later Dispose calls return at the check above without touching the buttons
                // again.
                _disposed = true;
                
                // Clean up event handlers
                try
                {
                    // Only the two long-lived buttons are unhooked; the buttons made per show go
                    // with the children that are cleared.
                    if (_primaryActionButton != null)
                        _primaryActionButton.Click -= OnPrimaryActionClick;
                    
                    // Null checks cover disposal before CreateErrorDetailsPanel ever ran.
                    if (_restartAsAdminButton != null)
                        _restartAsAdminButton.Click -= OnRestartAsAdminClick;
                }
                catch (Exception)
                {
                    // Ignore disposal errors
                }
            }
        }
        
        #endregion
    }
    
    #region Event Args
    
    /// <summary>
    /// Event arguments for error action events
    /// </summary>
    public class ErrorActionEventArgs : EventArgs
    {
        /// <summary>
        /// Tells the host which action the user asked for; it is set once in the constructor and
        /// cannot change.
        /// </summary>
        public ErrorActionType ActionType { get; }
        /// <summary>
        /// Set only for the primary-action click; restart and kill-process events pass null.
        /// </summary>
        public UpdateResult? Result { get; }
        
        /// <summary>
        /// Stores both values without validation, so a null result is allowed.
        /// </summary>
        public ErrorActionEventArgs(ErrorActionType actionType, UpdateResult? result)
        {
            // Assigned once here; both properties are get-only.
            ActionType = actionType;
            // May be null, as the restart and kill-process events pass.
            Result = result;
        }
    }
    
    #endregion
}
