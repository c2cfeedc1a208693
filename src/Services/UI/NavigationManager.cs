using System.Linq;
using Avalonia.Controls;

namespace AlreVik.Desktop.Services.UI
{
    /// <summary>
    /// Shows one view at a time in the content panel and marks its navigation button as active.
    /// </summary>
    public class NavigationManager
    {
        private readonly UIComponentFactory _uiFactory;
        /// <summary>
        /// Fills the content panel, so a view taller than the window scrolls.
        /// </summary>
        private ScrollViewer? _contentScroller;
        private Button?[] _navigationButtons = new Button?[0];

        public NavigationManager(UIComponentFactory uiFactory)
        {
            _uiFactory = uiFactory;
        }

        public Button? HomeButton { get; private set; }

        /// <summary>
        /// Takes the content panel and the buttons in this parameter order, as SetupApplicationUI
        /// passes them.
        /// </summary>
        public void Initialize(Panel contentPanel, Button homeButton, Button updaterButton, Button installerButton,
            Button settingsButton, Button lotsButton, Button codeButton)
        {
            _contentScroller = new ScrollViewer();
            contentPanel.Children.Add(_contentScroller);
            HomeButton = homeButton;
            _navigationButtons = new Button?[] { homeButton, updaterButton, installerButton, settingsButton, lotsButton, codeButton };
        }

        /// <summary>
        /// Puts the view's content into the content panel and marks activeButton as the active one.
        /// </summary>
        public void ShowView(Control content, Button? activeButton)
        {
            if (_contentScroller == null)
                return;

            _contentScroller.Content = content;

            foreach (var button in _navigationButtons.Where(button => button != null))
                _uiFactory.SetNavigationButtonActive(button!, button == activeButton);
        }
    }
}
