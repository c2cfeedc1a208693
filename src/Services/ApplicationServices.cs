using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services.UI;

namespace AlreVik.Desktop.Services
{
    /// <summary>
    /// Central service coordinator
    /// </summary>
    public class ApplicationServices : IDisposable
    {
        private readonly Window _parentWindow;
        private GameService _gameService;
        private ServerStatusService _serverStatusService;
        private UpdateService _updateService;
        private FilePermissionService _filePermissionService;
        private UIComponentFactory _uiFactory;
        private WindowManager _windowManager;
        private BackgroundServicesManager _backgroundServices;
        private bool _disposed = false;
        
        // Events for coordination
        public event Action OnViewRefreshRequested;
        public event Action OnApplicationExitRequested;
        public event Action<UIScaling, UIScaling, Size> OnScalingChanged;
        
        // Services property
        public NavigationManager NavigationManager { get; private set; }
        public LauncherSettings Settings => SettingsManager.Settings;
        public GameService GameService => _gameService;
        public ServerStatusService ServerStatusService => _serverStatusService;
        public UpdateService UpdateService => _updateService;
        public FilePermissionService FilePermissionService => _filePermissionService;
        public UIComponentFactory UIFactory => _uiFactory;
        public WindowManager WindowManager => _windowManager;
        public BackgroundServicesManager BackgroundServices => _backgroundServices;
        
        public ApplicationServices(Window parentWindow, LauncherSettings settings)
        {
            _parentWindow = parentWindow ?? throw new ArgumentNullException(nameof(parentWindow));
            // Settings is only checked for null here and not stored; every service reads
            // SettingsManager.Settings instead, so the argument and the shared settings can
            // differ.
            _ = settings ?? throw new ArgumentNullException(nameof(settings));
            
            InitializeServices();
        }
        
        /// <summary>
        /// Initialize all services
        /// </summary>
        private void InitializeServices()
        {
            try
            {
                // Core services
                _gameService = new GameService();
                _serverStatusService = new ServerStatusService();
                _filePermissionService = new FilePermissionService();
                // UpdateService takes the game service, so the game service has to be created
                // first.
                _updateService = new UpdateService(SettingsManager.Settings, _gameService);
                
                // UI services
                _windowManager = new WindowManager(_parentWindow);
                // The window is initialized before the factory is built, so CurrentScaling is read
                // after initialization.
                _windowManager.InitializeWindow();
                
                // Subscribe to scaling changes
                _windowManager.OnScalingChanged += HandleScalingChanged;
                
                // Create UI factory with initial scaling
                _uiFactory = new UIComponentFactory(_windowManager.CurrentScaling);
                
                // Navigation manager
                NavigationManager = new NavigationManager(_uiFactory);
                
                // Background services
                _backgroundServices = new BackgroundServicesManager(_serverStatusService);
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Handle scaling changes from window manager
        /// </summary>
        private void HandleScalingChanged(UIScaling oldScaling, UIScaling newScaling, Size size)
        {
            OnScalingChanged?.Invoke(oldScaling, newScaling, size);
        }
        
        /// <summary>
        /// Initialize application asynchronously
        /// </summary>
        public async Task InitializeAsync()
        {
            await Task.CompletedTask;
        }
        
        /// <summary>
        /// Setup complete application UI
        /// </summary>
        public Grid SetupApplicationUI(
            double windowWidth,
            double windowHeight,
            EventHandler<RoutedEventArgs> homeClickHandler,
            EventHandler<RoutedEventArgs> openLotsClickHandler,
            EventHandler<RoutedEventArgs> installerClickHandler,
            EventHandler<RoutedEventArgs> updaterClickHandler,
            EventHandler<RoutedEventArgs> codeHelperClickHandler,
            EventHandler<RoutedEventArgs> settingsClickHandler,
            EventHandler<RoutedEventArgs> playClickHandler,
            EventHandler<RoutedEventArgs> refreshClickHandler)
        {
            try
            {
                // Main container grid
                var mainGrid = new Grid();
                
                // Simple column layout - sidebar and content only
                mainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));  // Sidebar column
                // The sidebar takes its own measured width and the content panel fills the rest,
                // so the sidebar width comes only from GetOptimalSidebarWidth.
                mainGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));  // Content column
                
                // Get optimal sidebar width from window manager
                var leftSidebarWidth = _windowManager.GetOptimalSidebarWidth();
                
                // Create left sidebar with navigation buttons
                var sidebar = _uiFactory.CreateSidebarWithNavigation(
                    leftSidebarWidth, windowHeight, homeClickHandler, openLotsClickHandler,
                    installerClickHandler, updaterClickHandler, codeHelperClickHandler,
                    settingsClickHandler, playClickHandler, refreshClickHandler);
                    
                Grid.SetColumn(sidebar, 0);
                mainGrid.Children.Add(sidebar);
                
                // Create content area
                var contentPanel = new Panel
                {
                    Background = new SolidColorBrush(Color.FromRgb(40, 40, 40), 1)
                };
                
                Grid.SetColumn(contentPanel, 1);
                mainGrid.Children.Add(contentPanel);
                
                // Extract navigation buttons from the sidebar for the navigation manager
                var navButtons = ExtractNavigationButtons(sidebar);
                
                // The tuple is built in sidebar order but passed here in a different order (home,
                // updater, installer, settings, lots, code), which must match the Initialize
                // parameter order.
                NavigationManager.Initialize(contentPanel, navButtons.homeBtn, navButtons.updaterBtn,
                                           navButtons.installerBtn, navButtons.settingsBtn, navButtons.lotsBtn, navButtons.codeBtn);
                
                return mainGrid;
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// Extract navigation buttons from the sidebar for navigation manager
        /// </summary>
        private (Button homeBtn, Button lotsBtn, Button installerBtn, Button updaterBtn, Button codeBtn, Button settingsBtn) ExtractNavigationButtons(Panel sidebar)
        {
            try
            {
                // A null sidebar or null Children yields six null buttons rather than throwing;
                // NavigationManager.Initialize receives them as they are.
                if (sidebar?.Children == null)
                {
                    return (null!, null!, null!, null!, null!, null!);
                }

                // Look for the Grid container first
                Grid? navigationContainer = null;
                foreach (var child in sidebar.Children)
                {
                    if (child is Grid grid)
                    {
                        navigationContainer = grid;
                        break;
                    }
                }

                if (navigationContainer == null)
                {
                    return (null!, null!, null!, null!, null!, null!);
                }

                // Look for the StackPanel inside the grid
                StackPanel? navigationPanel = null;
                foreach (var child in navigationContainer.Children)
                {
                    // The first StackPanel with at least six children whose first child is a
                    // Button is taken as the navigation panel. Later StackPanels are not examined.
                    if (child is StackPanel stackPanel && 
                        stackPanel.Children.Count >= 6 &&
                        stackPanel.Children[0] is Button)
                    {
                        navigationPanel = stackPanel;
                        break;
                    }
                }

                if (navigationPanel == null || navigationPanel.Children.Count < 6)
                {
                    return (null!, null!, null!, null!, null!, null!);
                }

                // The index order is fixed: home, lots, installer, updater, code, settings. A
                // child at one of these slots that is not a Button gives null for that entry only.
                var homeButton = navigationPanel.Children[0] as Button;
                var lotsButton = navigationPanel.Children[1] as Button;
                var installerButton = navigationPanel.Children[2] as Button;
                var updaterButton = navigationPanel.Children[3] as Button;
                var codeButton = navigationPanel.Children[4] as Button;
                var settingsButton = navigationPanel.Children[5] as Button;

                return (homeButton, lotsButton, installerButton, updaterButton, codeButton, settingsButton);
            }
            catch (Exception)
            {
                // Any exception while walking the visual tree is swallowed and reported the same
                // way as a missing panel: all six buttons null.
                return (null!, null!, null!, null!, null!, null!);
            }
        }
        
        /// <summary>
        /// Complete UI setup by starting services
        /// </summary>
        public void CompleteUISetup(Panel contentPanel)
        {
            try
            {
                // Called with no arguments, so the manager starts without any UI references from
                // this path.
                StartBackgroundServices();
            }
            catch (Exception)
            {
                // Continue without background services if they fail
            }
        }
        
        /// <summary>
        /// Save settings and refresh view with updated scaling
        /// </summary>
        public async Task SaveSettingsAndRefreshAsync()
        {
            try
            {
                // If saving throws, the refresh event is skipped too, since the exception jumps
                // past the invoke.
                SettingsManager.SaveSettings();
                OnViewRefreshRequested?.Invoke();
                await Task.CompletedTask;
            }
            catch (Exception)
            {
                // Handle error silently, UI will still refresh
            }
        }
        
        /// <summary>
        /// Handle window resize for responsive UI
        /// </summary>
        public async Task<bool> HandleWindowResizeAsync()
        {
            // Unlike HandleWindowResize below, this skips the ShouldHandleResize check.
            var scalingChanged = await _windowManager.HandleWindowResize();
            if (scalingChanged)
            {
                // Recreate UI factory with new scaling
                _uiFactory = new UIComponentFactory(_windowManager.CurrentScaling);
            }
            return scalingChanged;
        }

        /// <summary>
        /// Create sidebar for the application
        /// </summary>
        public Panel CreateSidebar(double width, double height)
        {
            return _uiFactory.CreateSidebar(width, height);
        }

        /// <summary>
        /// Start all background services with UI references
        /// </summary>
        public void StartBackgroundServices(
            TextBlock? serverStatusText = null,
            TextBlock? simsOnlineText = null,
            TextBlock? xenoviaTimeText = null,
            Ellipse? statusDot = null,
            Canvas? starfieldCanvas = null)
        {
            try
            {
                // Initialize UI references in background services manager if provided
                if (serverStatusText != null || simsOnlineText != null || xenoviaTimeText != null || statusDot != null)
                {
                    _backgroundServices.InitializeUIReferences(serverStatusText, simsOnlineText, xenoviaTimeText, statusDot, starfieldCanvas);
                }
                
                // Failures while starting are swallowed, so the launcher keeps running without
                // status polling and callers see no error.
                _backgroundServices.StartAllServices();

            }
            catch (Exception)
            {
                // Handle error silently, continue without background services
            }
        }

        /// <summary>
        /// Create installation controller for the installer view
        /// </summary>
        public InstallationController CreateInstallationController()
        {
            // The controller saves through SettingsManager directly, so a failed save reaches it.
            return new InstallationController(
                SettingsManager.Settings,
                SettingsManager.SaveSettings,
                _gameService,
                _filePermissionService);
        }
        #region Window Management Methods
        
        /// <summary>
        /// Handle window resize events with responsive scaling using window manager
        /// </summary>
        public async Task<bool> HandleWindowResize()
        {
            // Returns false without resizing when the window manager declines the resize, so
            // callers cannot tell a skipped resize from one that left scaling unchanged.
            if (!_windowManager.ShouldHandleResize())
                return false;
                
            return await HandleWindowResizeAsync();
        }
        
        #endregion
        
        #region Game Launch Methods
        
        /// <summary>
        /// Launch the game with current settings
        /// </summary>
        public async Task<bool> LaunchGameAsync()
        {
            try
            {
                // Any exception from the launch is mapped to false, the same result as an ordinary
                // failed launch.
                return await _gameService.LaunchGameAsync(SettingsManager.Settings);
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        #endregion
        
        /// <summary>
        /// Refresh server status (convenience method)
        /// </summary>
        public async Task RefreshServerStatusAsync()
        {
            // Does nothing when the background manager was never created.
            if (_backgroundServices != null)
            {
                await _backgroundServices.RefreshServerStatusAsync();
            }
        }
        
        /// <summary>
        /// Dispose all services and resources
        /// </summary>
        public void Dispose()
        {
            // Dispose can be called more than once; only the first call does any work.
            if (_disposed) return;
            
            try
            {
                // Unsubscribe from events
                if (_windowManager != null)
                {
                    // The handler is removed before disposal so no scaling event can reach this
                    // object while it is being torn down.
                    _windowManager.OnScalingChanged -= HandleScalingChanged;
                    _windowManager.Dispose();
                }
                
                _backgroundServices?.Dispose();
                _uiFactory?.StopStarfieldAnimation();
                // If an earlier step throws, the remaining services are not disposed and the
                // events below are not cleared, yet the object is still marked disposed.
                _updateService?.Dispose();
                
                // Clear events
                OnViewRefreshRequested = null;
                OnApplicationExitRequested = null;
                OnScalingChanged = null;
            }
            catch (Exception)
            {
                // Handle disposal error silently
            }
            finally
            {
                // Set in finally so a failed disposal is never retried.
                _disposed = true;
            }
        }
    }
}
