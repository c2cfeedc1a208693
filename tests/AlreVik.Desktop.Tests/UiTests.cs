/*
 * Exercises the main window, its sidebar navigation and each view under the headless Avalonia
 * platform. The helpers reach controls by fixed child indexes in the window's layout, so any
 * change to that layout order breaks them. Dispatcher.UIThread.RunJobs is called after actions so
 * that queued UI work finishes before the asserts. Settings live in the static SettingsManager and
 * are shared across tests, so tests that change shared options set them back.
 */
using AlreVik.Desktop.Models;
using AlreVik.Desktop.Services;
using AlreVik.Desktop.Views;
using AlreVik.Desktop.Views.Components;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Xunit;

namespace AlreVik.Desktop.Tests;

/// <summary>
/// The window, its sidebar and the views, headless.
/// </summary>
public class UiTests
{
    /// <summary>
    /// Raises the routed Click event directly, with no pointer input, so handlers run at once.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A TextBlock with null Text yields "", so callers can index and match without null checks.
    /// </summary>
    private static IEnumerable<string> Texts(ILogical root) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text ?? "");

    /// <summary>
    /// Path: root Grid, child 0 (sidebar panel), its child 1 (Grid), that grid's child 1, the stack
    /// of navigation buttons.
    /// </summary>
    private static StackPanel Navigation(MainWindow window) =>
        (StackPanel)((Grid)((Panel)((Grid)window.Content!).Children[0]).Children[1]).Children[1];

    /// <summary>
    /// Path: root Grid, child 1, its first child the ScrollViewer whose Content is the view now
    /// shown.
    /// </summary>
    private static Control Shown(MainWindow window) =>
        (Control)((ScrollViewer)((Panel)((Grid)window.Content!).Children[1]).Children[0]).Content!;

    private static MainWindow OpenWindow(string gamePath = "")
    {
        // The game path is set before the window is built, so the window reads this value when it
        // starts.
        SettingsManager.Settings.GamePath = gamePath;
        var window = new MainWindow();
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void EachNavigationButtonShowsItsViewAndIsMarkedActive()
    {
        var window = OpenWindow();
        // Titles follow the button order; the first TextBlock of each view is its title.
        var titles = new[] { "HOME", "OPEN LOTS", "INSTALLER", "UPDATER", "CODE HELPER", "SETTINGS" };
        var buttons = Navigation(window).Children.OfType<Button>().ToList();

        for (int i = 0; i < titles.Length; i++)
        {
            Click(buttons[i]);
            Assert.Equal(titles[i], Texts(Shown(window)).First());
            // The clicked button carries the active colour RGB(102, 51, 153), and every other
            // button must not.
            Assert.Equal(Color.FromRgb(102, 51, 153), ((SolidColorBrush)buttons[i].Background!).Color);
            Assert.All(buttons.Where(b => b != buttons[i]), b => Assert.NotEqual(Color.FromRgb(102, 51, 153), ((SolidColorBrush)b.Background!).Color));
        }
        Assert.False(window.IsOperationInProgress());
        window.Close();
    }

    [AvaloniaFact]
    public void HomeReportsClientStatusAndRefreshChecksAgain()
    {
        // Re-reads settings, runs the queued UI work and returns the third TextBlock, which holds
        // the client status line.
        string Status(HomeView view, Control content)
        {
            view.RefreshFromSettings();
            Dispatcher.UIThread.RunJobs();
            return Texts(content).ElementAt(2);
        }
        var home = new HomeView(new GameService(), SettingsManager.Settings);
        var content = home.CreateContent();
        var root = TestEnvironment.NewFolder("home");

        SettingsManager.Settings.GamePath = "";
        Assert.StartsWith("No game path configured.", Status(home, content));
        SettingsManager.Settings.GamePath = Path.Combine(root, "gone");
        Assert.StartsWith("❌ Configured path no longer exists.", Status(home, content));
        SettingsManager.Settings.GamePath = root;
        Assert.StartsWith("❌ No XSO Client installation found.", Status(home, content));

        // The client sits two folders below a/b under the root, so it is only found by searching
        // downward. That is why the status names the smart search.
        TestEnvironment.WriteClient(Path.Combine(root, "a", "b", "XSO Client"));
        Click(content.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Refresh Status"));
        Dispatcher.UIThread.RunJobs();
        var ready = Texts(content).ElementAt(2);
        Assert.StartsWith("✅ XSO Client ready to play!", ready);
        Assert.Contains("(found via smart search)", ready);
        Assert.Contains("Executable: FreeSO.exe", ready);
    }

    [AvaloniaFact]
    public void PlayWithoutClientShowsHome()
    {
        // The new folder holds no client. Clicking the last navigation button first moves away
        // from Home, so the switch back after PLAY can be seen.
        var window = OpenWindow(TestEnvironment.NewFolder("noclient"));
        Click(Navigation(window).Children.OfType<Button>().Last());
        var sidebarLayout = (Grid)Navigation(window).Parent!;
        // PLAY lives in the sidebar grid, not among the navigation buttons.
        var play = sidebarLayout.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "PLAY");

        Click(play);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("HOME", Texts(Shown(window)).First());
        Assert.StartsWith("❌ No XSO Client installation found.", Texts(Shown(window)).ElementAt(2));
        window.Close();
    }

    [AvaloniaFact]
    public void WindowComesBackAtSavedSizeWithScaledSidebar()
    {
        // HOME points into the test folder, so this state file is never the user's own.
        var stateFile = Path.Combine(TestEnvironment.Home, ".config", "AlreVik", "window_state.json");
        Directory.CreateDirectory(Path.GetDirectoryName(stateFile)!);
        File.WriteAllText(stateFile, "{\"Width\":1500,\"Height\":950,\"X\":10,\"Y\":10,\"IsMaximized\":false}");

        var window = OpenWindow();
        Assert.Equal((1500, 950), (window.Width, window.Height));
        // 270 is the sidebar width expected for a 1500-wide window.
        Assert.Equal(270, ((Panel)((Grid)window.Content!).Children[0]).Width);

        // Width 1300 is set while the window is normal, and 1600 while it is maximized. The saved
        // file keeps 1300, so size changes made while maximized are not stored.
        window.Width = 1300;
        window.WindowState = WindowState.Maximized;
        window.Width = 1600;
        window.Close();
        Assert.Contains("\"Width\": 1300", File.ReadAllText(stateFile));
        Assert.Contains("\"IsMaximized\": true", File.ReadAllText(stateFile));
        // Removed so later windows open at their default size.
        File.Delete(stateFile);
    }

    [AvaloniaFact]
    public void SettingsCheckboxSavesTheOption()
    {
        // Counts calls to the save callback; the two toggles below should give 2.
        var saved = 0;
        var content = new SettingsView(SettingsManager.Settings, () => saved++).CreateContent();
        var use3D = content.GetLogicalDescendants().OfType<CheckBox>().First();

        use3D.IsChecked = true;
        Assert.True(SettingsManager.Settings.Use3DMode);
        Assert.Contains("\"Use3DMode\": true", File.ReadAllText(SettingsManager.SettingsPath));
        use3D.IsChecked = false;
        Assert.Contains("\"Use3DMode\": false", File.ReadAllText(SettingsManager.SettingsPath));
        Assert.Equal(2, saved);

        // A settings file that another process holds locked at load keeps its settings.
        SettingsManager.UpdateSettings(settings => settings.Use3DMode = true);
        // FileShare.None locks the file, so the load inside this using cannot read it. The
        // settings already held must survive that, and the next unlocked load must read true.
        using (new FileStream(SettingsManager.SettingsPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            SettingsManager.LoadSettings();
        SettingsManager.LoadSettings();
        Assert.True(SettingsManager.Settings.Use3DMode);
        // Reset to false so later tests start from the default.
        SettingsManager.UpdateSettings(settings => settings.Use3DMode = false);
    }

    [AvaloniaFact]
    public async Task ProgressShowsForAnOperationStartedRightAfterACancel()
    {
        var progress = new ProgressDisplayManager();
        progress.CreateProgressBar();
        var panel = progress.CreateProgressInfoPanel();
        // Start, cancel, then start again at once. The two-second wait lets delayed work from the
        // cancel come due before progress arrives for the second operation.
        progress.StartOperation();
        progress.HandleCancellation();
        progress.StartOperation();

        await Task.Delay(2000);
        Dispatcher.UIThread.RunJobs();
        // Half done: 50 of 100 bytes.
        progress.OnDownloadProgress(new DownloadProgressEventArgs { BytesReceived = 50, TotalBytesToReceive = 100 });
        Dispatcher.UIThread.RunJobs();

        Assert.StartsWith("Downloading game...", Texts(panel).First());
        progress.Dispose();
    }

    [AvaloniaFact]
    public void CodeHelperFollowsChoicesBackAndReset()
    {
        var content = new CodeHelperView().CreateContent();
        var panel = (StackPanel)((Border)content).Child!;
        // Choice buttons come from the UniformGrid at panel child 2, each wrapped in a Border. The
        // code letters are the TextBlocks at panel child 1.
        var buttons = ((UniformGrid)panel.Children[2]).Children.Cast<Border>().Select(b => (Button)b.Child!).ToList();
        string Code() => string.Concat(((StackPanel)panel.Children[1]).Children.Cast<TextBlock>().Select(t => t.Text));

        // Trace: AAA at start; buttons 0 then 1 give ABC; button 3 gives BBB; button 0 gives CCC
        // and disables the first three buttons; button 4 returns to AAA and is then disabled
        // itself.
        Assert.Equal("AAA", Code());
        Click(buttons[0]);
        Click(buttons[1]);
        Assert.Equal("ABC", Code());
        Click(buttons[3]);
        Assert.Equal("BBB", Code());
        Click(buttons[0]);
        Assert.Equal("CCC", Code());
        Assert.All(buttons.Take(3), b => Assert.False(b.IsEnabled));
        Click(buttons[4]);
        Assert.Equal("AAA", Code());
        Assert.False(buttons[4].IsEnabled);
    }

    [AvaloniaFact]
    public async Task OpenLotsShowsCardsThenEmptyMessage()
    {
        using var server = TestEnvironment.StartServer(out var data);
        File.WriteAllText(Path.Combine(data, "lots.json"), "[{\"name\":\"Club\",\"id\":\"7\",\"playerCount\":4}]");
        Environment.SetEnvironmentVariable("ALREVIK_SERVER_URL", server.BaseUrl);
        var view = new OpenLotsView(new ServerStatusService());
        var content = view.CreateContent();

        // Polls until the loading text is replaced by the first result.
        while (Texts(content).Contains("Loading open lots..."))
            await Task.Delay(10);
        Assert.Contains("Club", Texts(content));
        Assert.Contains("Sims inside: 4", Texts(content));

        File.WriteAllText(Path.Combine(data, "lots.json"), "[]");
        await Task.Delay(200); // the first load is marked done just after it shows its lots
        // Loads again after lots.json is emptied, so the card must give way to the empty message.
        await view.RefreshFromServer();
        Assert.Contains("No active lots at the moment.", Texts(content));
        Assert.DoesNotContain("Club", Texts(content));
        view.Dispose();
    }

    [AvaloniaFact]
    public async Task PermissionDialogChoiceUpdatesPathAndCancelKeepsIt()
    {
        // The dialogs need an owner window that is shown, and they are found through its
        // OwnedWindows.
        var owner = new Window();
        owner.Show();
        var settings = new LauncherSettings { GamePath = "/usr/share/xso" };
        var manager = new PermissionDialogManager(owner, settings);
        var saves = 0;
        manager.OnSettingsSaveRequested += () => saves++;

        async Task<bool> Answer(string button)
        {
            // Starts the handling, then on each pass runs UI jobs and clicks the newest dialog's
            // button that matches the wanted text or "OK", until the task completes.
            var handling = manager.HandleGlobalPermissionIssueAsync("Protected", false, new[] { "/home/player/Games" });
            while (!handling.IsCompleted)
            {
                Dispatcher.UIThread.RunJobs();
                var dialog = owner.OwnedWindows.LastOrDefault();
                var choice = dialog?.GetLogicalDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == button || b.Content as string == "OK");
                if (choice != null)
                    Click(choice);
                await Task.Delay(10);
            }
            return await handling;
        }

        // Cancel returns false and keeps the path. Choosing the folder returns true, sets the path
        // and asks for exactly one save.
        Assert.False(await Answer("Cancel"));
        Assert.Equal("/usr/share/xso", settings.GamePath);
        Assert.True(await Answer("/home/player/Games"));
        Assert.Equal("/home/player/Games", settings.GamePath);
        Assert.Equal(1, saves);
        owner.Close();
    }
}
