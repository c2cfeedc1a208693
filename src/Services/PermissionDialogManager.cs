/*
 * Runs the launcher's response to file permission problems through modal dialogs owned by one
 * parent window. HandleGlobalPermissionIssueAsync is the entry point, and
 * ValidateCurrentGamePathAsync calls it when the saved game path has an issue. It shows the
 * permission dialog, then branches either to an administrator restart or to adopting a chosen
 * path, and both branches ask for confirmation through the private Yes/No dialog first. Results
 * reach the host only through three events, so the host must subscribe before calling. A flag
 * blocks a second flow while one is open, and Dispose drops all event subscribers.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Input;
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Views;

namespace AlreVik.Desktop.Services;

/// <summary>
/// Service that manages permission-related dialogs and restart logic for the launcher
/// Handles dialog creation, user interaction, and elevation process management
/// </summary>
public class PermissionDialogManager : IDisposable
{
    /// <summary>
    /// Owner of every dialog this class opens; each one is shown modally against it and centered on
    /// it.
    /// </summary>
    private readonly Window _parentWindow;
    /// <summary>
    /// Shared settings object; HandlePathSelectionAsync writes GamePath on it before raising the
    /// save event.
    /// </summary>
    private readonly LauncherSettings _settings;
    /// <summary>
    /// Set for the whole run of HandleGlobalPermissionIssueAsync, including while its dialogs are
    /// open, so a second call in that time returns false at once instead of stacking dialogs.
    /// </summary>
    private bool _isHandlingPermissionIssue;
    private bool _disposed;

    // Event for requesting settings save after path change
    public event Action? OnSettingsSaveRequested;
    
    // Event for refreshing all views after settings change
    public event Action? OnViewsRefreshRequested;
    
    // Event for requesting application exit/restart
    public event Action? OnApplicationExitRequested;

    /// <summary>
    /// True only between entry to HandleGlobalPermissionIssueAsync and its finally block.
    /// </summary>
    public bool IsHandlingPermissionIssue => _isHandlingPermissionIssue;

    public PermissionDialogManager(Window parentWindow, LauncherSettings settings)
    {
        _parentWindow = parentWindow ?? throw new ArgumentNullException(nameof(parentWindow));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Handle a global permission issue with comprehensive dialog and restart logic
    /// </summary>
    public async Task<bool> HandleGlobalPermissionIssueAsync(string errorMessage, bool requiresAdminRestart = false, string[] suggestedPaths = null)
    {
        // A caller cannot tell this early false apart from a cancelled or failed flow.
        if (_isHandlingPermissionIssue)
            return false;

        try
        {
            // Set inside the try so the finally clears it even if the dialog throws.
            _isHandlingPermissionIssue = true;

            // Show comprehensive permission dialog with restart option
            var result = await PermissionIssueDialog.ShowPermissionDialogAsync(
                _parentWindow, 
                errorMessage, 
                requiresAdminRestart, 
                suggestedPaths ?? FilePermissionManager.GetRecommendedInstallPaths());

            // Restart takes priority if a result carries both a restart request and a path; a
            // result with neither returns false whether or not Cancelled is set.
            if (result.RestartAsAdmin)
            {
                return await HandleAdminRestartAsync();
            }
            else if (!string.IsNullOrEmpty(result.SelectedPath))
            {
                return await HandlePathSelectionAsync(result.SelectedPath);
            }
            else if (result.Cancelled)
            {
                return false;
            }

            return false;
        }
        catch (Exception ex)
        {
            // ShowErrorMessageAsync swallows its own failures, so this catch cannot throw again
            // and the method still returns false.
            await ShowErrorMessageAsync("Permission Error", $"An error occurred while handling the permission issue: {ex.Message}");
            return false;
        }
        finally
        {
            // Cleared only after the nested handler finishes, including the one-second wait in the
            // restart branch.
            _isHandlingPermissionIssue = false;
        }
    }

    /// <summary>
    /// Validate current game path and handle permission issues if encountered
    /// </summary>
    public async Task<bool> ValidateCurrentGamePathAsync()
    {
        try
        {
            // Only validate if a path is set
            if (string.IsNullOrEmpty(_settings.GamePath))
                return true;

            // issueType is not used here; only the flag and the description drive the dialog.
            var (hasIssue, issueDescription, issueType) = FilePermissionManager.AnalyzePathForIssues(_settings.GamePath);
            
            if (hasIssue)
            {
                // Admin restart is offered only when the process is not already elevated.
                bool isRunningAsAdmin = FilePermissionManager.IsRunningAsAdministrator();
                // True here means the user restarted or adopted a new path; with no path set or no
                // issue found the method also returns true, so true overall means the path is
                // usable or was replaced.
                return await HandleGlobalPermissionIssueAsync(
                    $"Issue with current game path:\n\n{issueDescription}", 
                    !isRunningAsAdmin);
            }

            return true;
        }
        catch (Exception)
        {
            // An exception during analysis reports the path as unusable without showing any
            // dialog.
            return false;
        }
    }

    /// <summary>
    /// Handle administrator restart process
    /// </summary>
    private async Task<bool> HandleAdminRestartAsync()
    {
        try
        {
            // Show confirmation dialog
            var confirmResult = await ShowConfirmationDialogAsync(
                "Restart as Administrator", 
                "The launcher will now restart with administrator privileges to resolve permission issues. Continue?");
            
            // Declining returns before settings are saved or any restart is attempted.
            if (!confirmResult)
                return false;

            // Save current settings before restart
            OnSettingsSaveRequested?.Invoke();

            // Restart as administrator
            if (FilePermissionManager.RestartAsAdministrator())
            {
                // Exit is requested only after RestartAsAdministrator reports success; on failure
                // the current instance keeps running and shows the guidance below.
                await Task.Delay(1000); // Give time for new instance to start
                OnApplicationExitRequested?.Invoke();
                return true;
            }

            // By this point the save event has already fired, so settings are persisted even
            // though the restart failed.
            await ShowErrorMessageAsync("Restart Failed", 
                "Failed to restart as administrator. Please try:\n\n" +
                "1. Right-click the launcher icon\n" +
                "2. Select 'Run as administrator'\n" +
                "3. Or choose a different installation location");

            return false;
        }
        catch (Exception ex)
        {
            await ShowErrorMessageAsync("Restart Error", $"Error during restart: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Handle path selection from permission dialog
    /// </summary>
    private async Task<bool> HandlePathSelectionAsync(string selectedPath)
    {
        try
        {
            // A problematic path is not rejected outright: the user can confirm to keep it.
            var (hasIssue, issueDescription, issueType) = FilePermissionManager.AnalyzePathForIssues(selectedPath);
            
            if (hasIssue)
            {
                var confirmResult = await ShowConfirmationDialogAsync(
                    "Path Warning",
                    $"Warning about selected path:\n\n{issueDescription}\n\nDo you want to use this path anyway?");
                
                if (!confirmResult)
                    return false;
            }

            string oldPath = _settings.GamePath;
            // Changed before the save event so subscribers persist the new value, and before the
            // refresh so views read it.
            _settings.GamePath = selectedPath;
            
            // Save settings
            OnSettingsSaveRequested?.Invoke();
            
            OnViewsRefreshRequested?.Invoke();
            
            // Awaited, so true is returned only after the user closes the info dialog.
            await ShowInfoMessageAsync("Path Updated", $"Installation path updated to:\n{selectedPath}");
            return true;
        }
        catch (Exception ex)
        {
            // If a subscriber throws, GamePath already holds the new path even though false is
            // returned.
            await ShowErrorMessageAsync("Path Error", $"Error updating path: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Create a styled button for dialogs with consistent styling
    /// </summary>
    internal static Button CreateDialogButton(string text, Color normalColor, Color hoverColor, double width = 90, double height = 35)
    {
        // Shared by the three dialogs below; width and height default to 90 by 35 when not given.
        var button = new Button
        {
            Content = text,
            Width = width,
            Height = height,
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(normalColor),
            Foreground = Brushes.White,
            FontWeight = FontWeight.Medium,
            FontSize = 14,
            CornerRadius = new Avalonia.CornerRadius(5),
            BorderThickness = new Avalonia.Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Avalonia.Thickness(8, 5)
        };
        
        // Brushes are created once and reused by the hover handlers instead of allocating on every
        // pointer event.
        var normalBrush = new SolidColorBrush(normalColor);
        var hoverBrush = new SolidColorBrush(hoverColor);
        
        // Hover and press feedback: color change and slight scaling
        button.PointerEntered += (s, e) => {
            button.Background = hoverBrush;
            // Hover enlarges to 1.05, exit restores 1.0, press shrinks to 0.95, and release
            // returns to the hover size because the pointer is still over the button; render
            // transforms do not affect layout, so neighbouring buttons do not shift.
            button.RenderTransform = new Avalonia.Media.ScaleTransform(1.05, 1.05);
        };
        button.PointerExited += (s, e) => {
            button.Background = normalBrush;
            button.RenderTransform = new Avalonia.Media.ScaleTransform(1.0, 1.0);
        };
        button.PointerPressed += (s, e) => {
            button.RenderTransform = new Avalonia.Media.ScaleTransform(0.95, 0.95);
        };
        button.PointerReleased += (s, e) => {
            button.RenderTransform = new Avalonia.Media.ScaleTransform(1.05, 1.05);
        };
        
        return button;
    }

    /// <summary>
    /// Show error message dialog with proper layout
    /// </summary>
    private async Task ShowErrorMessageAsync(string title, string message)
    {
        try
        {
            // Fixed 420 by 220 and not resizable; long messages wrap inside this width.
            var dialog = new Window
            {
                Title = title,
                Width = 420,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45))
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(25),
                Spacing = 20,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // Light red text marks an error; the info dialog uses the same layout with a green
            // tint.
            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 220, 220)),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 20
            });

            // Create button with red color
            var okButton = CreateDialogButton("OK", Color.FromRgb(244, 67, 54), Color.FromRgb(255, 87, 74), 100, 35);
            // Closing completes the ShowDialog task awaited below, which releases the caller.
            okButton.Click += (s, e) => dialog.Close();
            panel.Children.Add(okButton);
            
            dialog.Content = panel;
            
            // Any failure is swallowed, so callers continue as if the message had been seen.
            await dialog.ShowDialog(_parentWindow);
        }
        catch (Exception)
        {
            // Fallback - do nothing if dialog creation fails
        }
    }

    /// <summary>
    /// Show info message dialog with proper layout
    /// </summary>
    private async Task ShowInfoMessageAsync(string title, string message)
    {
        try
        {
            // Same layout as the error dialog; only the text and button colours differ.
            var dialog = new Window
            {
                Title = title,
                Width = 420,
                Height = 220,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45))
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(25),
                Spacing = 20,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(220, 255, 220)),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 20
            });

            // Create button with green color
            var okButton = CreateDialogButton("OK", Color.FromRgb(76, 175, 80), Color.FromRgb(96, 195, 100), 100, 35);
            okButton.Click += (s, e) => dialog.Close();
            panel.Children.Add(okButton);
            
            dialog.Content = panel;
            
            await dialog.ShowDialog(_parentWindow);
        }
        catch (Exception)
        {
            // Fallback - do nothing if dialog creation fails
        }
    }

    /// <summary>
    /// Show confirmation dialog with proper layout
    /// </summary>
    private async Task<bool> ShowConfirmationDialogAsync(string title, string message)
    {
        try
        {
            // Wider and taller than the message dialogs to fit two buttons side by side.
            var dialog = new Window
            {
                Title = title,
                Width = 480,
                Height = 240,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Background = new SolidColorBrush(Color.FromRgb(45, 45, 45))
            };

            var panel = new StackPanel
            {
                Margin = new Avalonia.Thickness(25),
                Spacing = 20,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            panel.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240)),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = 20
            });

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 15
            };

            // Starts false, so closing the window from the title bar without pressing a button
            // counts as No.
            bool result = false;

            // Green "Yes" button and red "No" button
            var yesButton = CreateDialogButton("Yes", Color.FromRgb(76, 175, 80), Color.FromRgb(96, 195, 100), 100, 35);
            var noButton = CreateDialogButton("No", Color.FromRgb(244, 67, 54), Color.FromRgb(255, 87, 74), 100, 35);
            
            // Each handler sets result before Close, so the value is final when ShowDialog
            // completes.
            yesButton.Click += (s, e) => {
                result = true;
                dialog.Close();
            };

            noButton.Click += (s, e) => {
                result = false;
                dialog.Close();
            };

            buttonPanel.Children.Add(yesButton);
            buttonPanel.Children.Add(noButton);
            panel.Children.Add(buttonPanel);

            dialog.Content = panel;
            
            await dialog.ShowDialog(_parentWindow);
            return result;
        }
        catch (Exception)
        {
            // A dialog failure is treated as No, so callers abort their action.
            return false;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed)
            return;
            
        try
        {
            // Unsubscribe from events to prevent memory leaks
            OnSettingsSaveRequested = null;
            // Nulling the events inside the class removes every subscriber, so after Dispose the
            // handlers still run but save, refresh and exit requests reach no one.
            OnViewsRefreshRequested = null;
            OnApplicationExitRequested = null;
        }
        catch (Exception)
        {
        }
        finally
        {
            _disposed = true;
        }
    }
}
