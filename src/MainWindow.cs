using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using AlreVik.Desktop.Services;
using AlreVik.Desktop.Services.UI;
using AlreVik.Desktop.Views;

namespace AlreVik.Desktop
{
    /// <summary>
    /// The launcher window: the sidebar with navigation, server status and PLAY, and the content
    /// area showing one view at a time. Each view and its content are created once and kept, so an
    /// install goes on while another view is shown.
    /// </summary>
    public class MainWindow : Window
    {
        private readonly ApplicationServices _services;
        private readonly PermissionDialogManager _permissionDialogManager;
        private readonly UIComponentFactory _sidebarFactory;
        private readonly Grid _mainGrid;

        private readonly HomeView _homeView;
        private readonly OpenLotsView _openLotsView;
        private readonly InstallerView _installerView;
        private readonly UpdaterView _updaterView;
        private readonly CodeHelperView _codeHelperView;
        private readonly SettingsView _settingsView;

        private readonly Control _homeContent;
        private readonly Control _openLotsContent;
        private readonly Control _installerContent;
        private readonly Control _updaterContent;
        private readonly Control _codeHelperContent;
        private readonly Control _settingsContent;

        public MainWindow()
        {
            Title = "BradeTec Launcher";
            Background = new SolidColorBrush(Color.FromRgb(40, 40, 40));

            // Restores the saved size, or the optimal one, before the UI is built to it.
            _services = new ApplicationServices(this, SettingsManager.Settings);

            var settings = SettingsManager.Settings;
            Action saveSettings = () => _ = _services.SaveSettingsAndRefreshAsync();
            _homeView = new HomeView(_services.GameService, settings, saveSettings);
            _openLotsView = new OpenLotsView(_services.ServerStatusService);
            _installerView = new InstallerView(settings, saveSettings);
            _updaterView = new UpdaterView(settings, saveSettings);
            _codeHelperView = new CodeHelperView();
            _settingsView = new SettingsView(settings, saveSettings);

            _homeContent = _homeView.CreateContent();
            _openLotsContent = _openLotsView.CreateContent();
            _installerContent = _installerView.CreateContent();
            _updaterContent = _updaterView.CreateContent();
            _codeHelperContent = _codeHelperView.CreateContent();
            _settingsContent = _settingsView.CreateContent();

            _mainGrid = _services.SetupApplicationUI(Width, Height,
                (s, e) => ShowHome(),
                (s, e) => _services.NavigationManager.ShowView(_openLotsContent, s as Button),
                (s, e) => _services.NavigationManager.ShowView(_installerContent, s as Button),
                (s, e) => _services.NavigationManager.ShowView(_updaterContent, s as Button),
                (s, e) => _services.NavigationManager.ShowView(_codeHelperContent, s as Button),
                (s, e) => _services.NavigationManager.ShowView(_settingsContent, s as Button),
                OnPlayClick,
                OnRefreshClick);
            // The services build a new factory when the scaling changes; this one holds the sidebar.
            _sidebarFactory = _services.UIFactory;
            Content = _mainGrid;
            ShowHome();

            _services.OnViewRefreshRequested += RefreshViews;
            _services.OnScalingChanged += OnScalingChanged;

            _permissionDialogManager = new PermissionDialogManager(this, settings);
            _permissionDialogManager.OnSettingsSaveRequested += SaveSettings;
            _permissionDialogManager.OnViewsRefreshRequested += RefreshViews;
            _permissionDialogManager.OnApplicationExitRequested += Close;

            Opened += OnOpened;
            Resized += async (s, e) => await _services.HandleWindowResize();
        }

        /// <summary>
        /// True while the Installer or the Updater runs an operation. HomeView calls this by
        /// reflection.
        /// </summary>
        public bool IsOperationInProgress()
        {
            return _installerView.IsOperationInProgress || _updaterView.IsOperationInProgress;
        }

        private async void OnOpened(object? sender, EventArgs e)
        {
            _services.StartBackgroundServices(
                _sidebarFactory.ServerStatusText,
                _sidebarFactory.SimsOnlineText,
                _sidebarFactory.XenoviaTimeText,
                _sidebarFactory.StatusDot,
                _sidebarFactory.StarfieldCanvas);

            await _permissionDialogManager.ValidateCurrentGamePathAsync();
        }

        private void ShowHome()
        {
            _services.NavigationManager.ShowView(_homeContent, _services.NavigationManager.HomeButton);
            _homeView.RefreshFromSettings();
        }

        private async void OnPlayClick(object? sender, RoutedEventArgs e)
        {
            if (!await _services.LaunchGameAsync())
            {
                ShowHome();
            }
        }

        private async void OnRefreshClick(object? sender, RoutedEventArgs e)
        {
            await _services.RefreshServerStatusAsync();
            await _openLotsView.RefreshFromServer();
        }

        private void RefreshViews()
        {
            _homeView.RefreshFromSettings();
            _installerView.RefreshFromSettings();
            _updaterView.RefreshFromSettings();
        }

        private void SaveSettings()
        {
            try
            {
                SettingsManager.SaveSettings();
            }
            catch (Exception)
            {
                // The new path stays in memory and is saved with the next change
            }
        }

        private void OnScalingChanged(UIScaling oldScaling, UIScaling newScaling, Size size)
        {
            var sidebarWidth = _services.WindowManager.GetOptimalSidebarWidth();
            _services.WindowManager.UpdateMainGridLayout(_mainGrid, sidebarWidth);
            if (_mainGrid.Children.Count > 0 && _mainGrid.Children[0] is Panel sidebar)
            {
                sidebar.Width = sidebarWidth;
            }
            _services.BackgroundServices.UpdateStarfieldAnimationInterval(newScaling);
        }

        /// <summary>
        /// Disposing the services saves window_state.json, so it runs while the window still has
        /// its position.
        /// </summary>
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            base.OnClosing(e);
            if (e.Cancel)
                return;

            _services.Dispose();
            _sidebarFactory.StopStarfieldAnimation();
            _permissionDialogManager.Dispose();
            _homeView.Dispose();
            _openLotsView.Dispose();
            _installerView.Dispose();
            _updaterView.Dispose();
        }
    }
}
