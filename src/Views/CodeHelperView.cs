/*
 * Builds a panel that walks a fixed tree of 30 numbered states with three option buttons, showing
 * a three-letter code for the current state and letting the user step back or restart.
 * CreateContent assembles the layout and stores the letter panel and button grid in fields, which
 * UpdateDisplay and UpdateButtonStates later rewrite, so it must run before any button is clicked.
 * Each number button passes its option to UpdateState, which follows _transitions and pushes the
 * new state onto _history; GoBack pops that history and ResetState replaces it. Every handler ends
 * in UpdateDisplay, which redraws the letters and enables only the options that lead somewhere
 * from the current state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;
using System.Linq;

namespace AlreVik.Desktop.Views
{
    public class CodeHelperView
    {
        /// <summary>
        /// Index into both _transitions and _sequence; 0 is the root of the tree.
        /// </summary>
        private int _currentState = 0;
        /// <summary>
        /// Path of visited states: the first element is the root 0 and the last equals
        /// _currentState, so GoBack can step back one state at a time.
        /// </summary>
        private List<int> _history = new List<int> { 0 };
        /// <summary>
        /// Assigned in CreateContent and null until then; UpdateButtonStates finds buttons in it by
        /// child position.
        /// </summary>
        private UniformGrid _buttonGrid;
        /// <summary>
        /// Assigned in CreateContent; UpdateDisplay empties and refills it on every state change.
        /// </summary>
        private StackPanel _sequenceDisplay;

        public Control CreateContent()
        {
            var mainBorder = new Border
            {
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(55, 55, 55), 0.0),
                        new GradientStop(Color.FromRgb(50, 50, 50), 0.5),
                        new GradientStop(Color.FromRgb(45, 45, 45), 1.0)
                    }
                },
                BorderBrush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = new GradientStops
                    {
                        new GradientStop(Color.FromRgb(102, 51, 153), 0.0),
                        new GradientStop(Color.FromRgb(80, 80, 80), 1.0)
                    }
                },
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(20),
                Padding = new Thickness(30)
            };

            var mainPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 20
            };

            // Title
            var titleText = CreateTitle();
            mainPanel.Children.Add(titleText);

            // SequenceDisplay
            _sequenceDisplay = CreateSequenceDisplay();
            mainPanel.Children.Add(_sequenceDisplay);

            // ButtonGrid
            _buttonGrid = CreateButtonGrid();
            mainPanel.Children.Add(_buttonGrid);

            // Instructions
            mainPanel.Children.Add(CreateInstructions());

            // Both fields used by UpdateDisplay are assigned just above, so this call must stay
            // after them; it shows the root's letters and sets the initial button enabled states.
            UpdateDisplay();

            mainBorder.Child = mainPanel;

            return mainBorder;
        }

        private TextBlock CreateTitle()
        {
            var titleText = new TextBlock
            {
                Text = "CODE HELPER",
                FontSize = 32,
                FontWeight = Avalonia.Media.FontWeight.Bold
            };

            titleText.Foreground = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromRgb(153, 102, 204), 0.0),
                    new GradientStop(Color.FromRgb(102, 51, 153), 1.0)
                }
            };

            return titleText;
        }

        private StackPanel CreateSequenceDisplay()
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 16,
                Margin = new Thickness(0, 10, 0, 30)
            };
        }

        /// <summary>
        /// Child order is relied on elsewhere: UpdateButtonStates expects the buttons for options
        /// 0, 1 and 2 at positions 0 to 2, Back at 3 and Reset at 4. Five columns keep all five on
        /// one row.
        /// </summary>
        private UniformGrid CreateButtonGrid()
        {
            var grid = new UniformGrid
            {
                Columns = 5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 30)
            };

            // Number buttons
            var button0 = CreateNumberButton("0", Color.FromRgb(111, 66, 193), 0);
            grid.Children.Add(CreateButtonBorder(button0));

            var button1 = CreateNumberButton("1", Color.FromRgb(77, 77, 255), 1);
            grid.Children.Add(CreateButtonBorder(button1));

            var button2 = CreateNumberButton("2", Color.FromRgb(227, 167, 0), 2);
            grid.Children.Add(CreateButtonBorder(button2));

            // Back button
            var backButton = CreateActionButton("Back", Color.FromRgb(121, 87, 213));
            backButton.Click += (_, _) => GoBack();
            grid.Children.Add(CreateButtonBorder(backButton));

            // Reset button
            var resetButton = CreateActionButton("Reset", Color.FromRgb(255, 56, 96));
            resetButton.Click += (_, _) => ResetState();
            grid.Children.Add(CreateButtonBorder(resetButton));

            return grid;
        }

        private Button CreateNumberButton(string content, Color backgroundColor, int option)
        {
            var button = new Button
            {
                Content = content,
                Width = 100,
                Height = 50,
                Background = new SolidColorBrush(backgroundColor),
                Foreground = Brushes.White,
                FontSize = 20,
                FontWeight = Avalonia.Media.FontWeight.Bold
            };

            // The lambda captures this button's option, so each button always sends the same value
            // to UpdateState.
            button.Click += (_, _) => UpdateState(option);

            return button;
        }

        private Button CreateActionButton(string content, Color backgroundColor)
        {
            return new Button
            {
                Content = content,
                Width = 100,
                Height = 50,
                Background = new SolidColorBrush(backgroundColor),
                Foreground = Brushes.White,
                FontSize = 18,
                FontWeight = Avalonia.Media.FontWeight.Bold
            };
        }

        /// <summary>
        /// UpdateButtonStates reaches the button through this Border's Child, so the button must
        /// stay its direct child.
        /// </summary>
        private Border CreateButtonBorder(Button button)
        {
            return new Border
            {
                Child = button,
                Margin = new Thickness(5, 0)
            };
        }

        private StackPanel CreateInstructions()
        {
            var instructionsPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 15, 0, 0),
                Spacing = 10,
                Width = 500
            };

            var header = new TextBlock
            {
                Text = "How to Use the Code Helper",
                FontSize = 22,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(146, 21, 230)),
                TextAlignment = TextAlignment.Center
            };
            instructionsPanel.Children.Add(header);

            instructionsPanel.Children.Add(new TextBlock
            {
                Text = "The letters displayed at the top represent the code shown on the in-game machine.",
                FontSize = 14,
                Foreground = Brushes.LightGray,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });

            instructionsPanel.Children.Add(new TextBlock
            {
                Text = "Below that, the number indicates how many parts of the sequence you've matched correctly.",
                FontSize = 14,
                Foreground = Brushes.LightGray,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });

            instructionsPanel.Children.Add(CreateInstructionLine("If you make a mistake, click ", "Back", " to go back one step."));
            instructionsPanel.Children.Add(CreateInstructionLine("Once done, press ", "Reset", " to start over and try a different route."));

            return instructionsPanel;
        }

        /// <summary>
        /// Splits the sentence into three side-by-side TextBlocks so that only the middle word is
        /// bold.
        /// </summary>
        private StackPanel CreateInstructionLine(string before, string highlight, string after)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            panel.Children.Add(new TextBlock { Text = before, FontSize = 14, Foreground = Brushes.LightGray });
            panel.Children.Add(new TextBlock { Text = highlight, FontSize = 14, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = Brushes.LightGray });
            panel.Children.Add(new TextBlock { Text = after, FontSize = 14, Foreground = Brushes.LightGray });

            return panel;
        }

        // State transitions dictionary
        private readonly Dictionary<int, Dictionary<int, int>> _transitions = new Dictionary<int, Dictionary<int, int>>
{
    {0, new Dictionary<int, int> {{ 0, 1 }, { 1, 11 }, { 2, 23 }}},
    {1, new Dictionary<int, int> {{ 0, 2 }, { 1, 3 }, { 2, 7 }}},
    {3, new Dictionary<int, int> {{ 0, 4 }, { 1, 5 }, { 2, 6 }}},
    {7, new Dictionary<int, int> {{ 0, 8 }, { 1, 9 }, { 2, 10 }}},
    {11, new Dictionary<int, int> {{ 0, 12 }, { 1, 16 }, { 2, 21 }}},
    {12, new Dictionary<int, int> {{ 0, 13 }, { 1, 14 }, { 2, 15 }}},
    {16, new Dictionary<int, int> {{ 0, 17 }, { 1, 19 }, { 2, 20 }}},
    {17, new Dictionary<int, int> {{ 0, 18 }}},
    {21, new Dictionary<int, int> {{ 1, 22 }}},
    {23, new Dictionary<int, int> {{ 0, 24 }, { 1, 26 }, { 2, 28 }}},
    {24, new Dictionary<int, int> {{ 2, 25 }}},
    {26, new Dictionary<int, int> {{ 1, 27 }}},
    {28, new Dictionary<int, int> {{ 1, 29 }}}
};

        /// <summary>
        /// Example: from state 0, option 1 gives 11, option 2 gives 21, option 1 gives 22; history
        /// becomes [0, 11, 21, 22], and since 22 has no entry in _transitions, every number button
        /// is then disabled.
        /// </summary>
        private void UpdateState(int option)
        {
            // States missing as keys (such as 2, 22 or 29) are leaves. An option with no
            // transition leaves state and history unchanged, but the display is still redrawn.
            if (_transitions.TryGetValue(_currentState, out var stateTransitions) &&
                stateTransitions.TryGetValue(option, out var nextState))
            {
                _currentState = nextState;
                _history.Add(_currentState);
            }
            UpdateDisplay();
        }

        private void GoBack()
        {
            // The root entry is never removed, so pressing Back at state 0 only redraws.
            if (_history.Count > 1)
            {
                _history.RemoveAt(_history.Count - 1);
                // After the pop, the new last element is the previous state; for example [0, 1, 7]
                // becomes [0, 1] and the current state becomes 1.
                _currentState = _history.Last();
            }
            UpdateDisplay();
        }

        private void ResetState()
        {
            _currentState = 0;
            // A new list holding only the root, which restores the same invariant as at
            // construction.
            _history = new List<int> { 0 };
            UpdateDisplay();
        }

        /// <summary>
        /// Indexed by state number; its 30 entries cover states 0 to 29, the highest target in
        /// _transitions. Several states share a code ("ABC" appears at 3, 7, 11 and 23), so the
        /// letters alone do not identify the state.
        /// </summary>
        private readonly string[] _sequence = {
    "AAA", "BBB", "CCC", "ABC", "CCB", "BCC", "CBC", "ABC", "BCB", "CBB",
    "BBC", "ABC", "BAB", "CCA", "BCA", "CAB", "BBA", "ACB", "CAC", "BAC",
    "CBA", "ABB", "ACC", "ABC", "BAA", "CAA", "AAB", "ACA", "ABA", "AAC"
};

        private void UpdateDisplay()
        {
            // Cleared first so the previous state's letters are not left beside the new ones.
            _sequenceDisplay.Children.Clear();

            // ElementAtOrDefault returns null for an index outside 0 to 29 instead of throwing,
            // and "???" is shown then.
            var sequence = _sequence.ElementAtOrDefault(_currentState) ?? "???";
            // One TextBlock per character, so each letter can get its own colour by position.
            for (int i = 0; i < sequence.Length; i++)
            {
                _sequenceDisplay.Children.Add(new TextBlock
                {
                    Text = sequence[i].ToString(),
                    FontSize = 60,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    Foreground = new SolidColorBrush(GetColorForIndex(i))
                });
            }

            UpdateButtonStates();
        }

        private void UpdateButtonStates()
        {
            // A leaf state yields an empty map, so all three number buttons end up disabled.
            if (!_transitions.TryGetValue(_currentState, out var stateTransitions))
            {
                stateTransitions = new Dictionary<int, int>();
            }

            // Position i holds the button whose option is i, so the key check matches the button's
            // own value.
            for (int i = 0; i < 3; i++)
            {
                if (_buttonGrid.Children[i] is Border border && border.Child is Button button)
                {
                    button.IsEnabled = stateTransitions.ContainsKey(i);
                }
            }

            // Guards the fixed index below in case the grid holds fewer than five children.
            if (_buttonGrid.Children.Count > 4)
            {
                // Reset button
                if (_buttonGrid.Children[4] is Border backBorder && backBorder.Child is Button backButton)
                {
                    // Position 4 holds the Reset button, disabled at the root. The Back button at
                    // position 3 is not changed here; GoBack itself does nothing at the root.
                    backButton.IsEnabled = _currentState != 0;
                }
            }
        }

        /// <summary>
        /// Letter positions 0, 1 and 2 get red, green and blue; any later position falls back to
        /// white.
        /// </summary>
        private Color GetColorForIndex(int index) => index switch
        {
            0 => Color.FromRgb(255, 77, 77),
            1 => Color.FromRgb(77, 255, 77),
            2 => Color.FromRgb(14, 108, 215),
            _ => Colors.White
        };
    }
}
