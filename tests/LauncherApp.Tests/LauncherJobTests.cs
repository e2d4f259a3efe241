/*
 * Headless Avalonia tests that drive the real MainWindow and MainWindowViewModel through what a
 * user does. They cover first start, checking the client, updating with pause, cancel and close,
 * switching tabs and installing addons, plus the PID line Process.TestCode writes. Views are found
 * in the visual tree and driven by simulated mouse clicks. Update flows mostly call the
 * view-model's commands directly and await their tasks. Several tests first call
 * OutdatedClientAsync and then check files in the folder it returns, so the view-model is expected
 * to find that folder on its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using LauncherApp.Infrastructure;
using LauncherApp.Models;
using LauncherApp.Utils;
using LauncherApp.ViewModels;
using LauncherApp.Views;
using Xunit;
using static LauncherApp.Tests.TestSetup;

namespace LauncherApp.Tests;

/// <summary>
/// The launcher's jobs as a user runs them: the real window and view-model against the stand-in
/// patch server (stubs/patch-server/start.sh must be running).
/// </summary>
public class LauncherJobTests
{
    /// <summary>
    /// Show is needed so the window builds the visual tree that Find and Click walk.
    /// </summary>
    private static MainWindow Open(MainWindowViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Show();
        return window;
    }

    /// <summary>
    /// UpdateLayout makes templated children exist before the search. First throws when nothing
    /// matches, which fails the test.
    /// </summary>
    private static T Find<T>(Window window, Func<T, bool> pick) where T : Visual
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<T>().First(pick);
    }

    /// <summary>
    /// Presses and releases the left button at the control's centre in window coordinates, so the
    /// click goes through hit testing. A control outside this window makes TranslatePoint return
    /// null, and .Value then throws.
    /// </summary>
    private static void Click(Window window, Control control)
    {
        window.UpdateLayout();
        var center = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
    }

    /// <summary>
    /// Compares the bytes of the served copy under StubFiles with the file written into the client
    /// folder.
    /// </summary>
    private static void AssertServedFile(string root, string rel)
        => Assert.Equal(File.ReadAllBytes(Path.Combine(StubFiles, rel)), File.ReadAllBytes(Path.Combine(root, rel)));

    [AvaloniaFact]
    public async Task Start_OpensTheWindowWithItsViewModel_AndTheFallbackBranding()
    {
        var vm = new MainWindowViewModel();
        var window = Open(vm);

        Assert.Equal("Melnevik Launcher", window.Title);
        Assert.NotNull(window.Icon);
        Assert.False(Find<Image>(window, i => i.Name == "BgImage").IsVisible);
        // The primary action stays disabled until start-up work is done, so the test waits before
        // checking the Скачать button.
        await UntilAsync(() => vm.IsPrimaryActionEnabled);
        Assert.True(Find<Button>(window, b => b.Content is "Скачать").IsEffectivelyEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Check_ResolvesAndSavesTheGameFolder_OffersTheDownload_AndSplitsTheNews()
    {
        // Removing saved settings makes the view-model resolve the game folder itself. It is
        // expected to settle on the test's base directory and save that folder.
        if (File.Exists(AppPaths.GetSettingsPath()))
            File.Delete(AppPaths.GetSettingsPath());
        var vm = new MainWindowViewModel();

        await vm.InitializeAsync();

        Assert.Equal("Скачать", vm.PrimaryActionText);
        Assert.StartsWith("К скачиванию: 0.00 MB", vm.StatsLeft);
        var settings = await JsonStore.ReadAsync<LauncherSettings>(AppPaths.GetSettingsPath());
        Assert.Equal(AppContext.BaseDirectory, settings!.GamePath);
        Assert.Equal(new[] { "Открытие сервера", "Технические работы", "", "" }, vm.NewsItems.Select(n => n.Title));
        Assert.StartsWith("Сервер открыт", vm.NewsItems[0].Summary);
        Assert.StartsWith("P.S.", vm.NewsItems[3].Summary);
    }

    [AvaloniaFact]
    public async Task Update_BringsTheClientUpToDate_KeepsUserFiles_ThenPlayStartsItFromTheClientFolder()
    {
        var root = await OutdatedClientAsync();
        // A user config in WTF must survive the update, while Data/old-patch.MPQ is expected to be
        // removed by it.
        Directory.CreateDirectory(Path.Combine(root, "WTF"));
        Directory.CreateDirectory(Path.Combine(root, "Data"));
        File.WriteAllText(Path.Combine(root, "WTF", "Config.wtf"), "user settings");
        File.WriteAllText(Path.Combine(root, "Data", "old-patch.MPQ"), "old");
        var vm = new MainWindowViewModel();

        await vm.InitializeAsync();
        Assert.Equal("Обновить", vm.PrimaryActionText);
        await vm.PrimaryActionCommand.ExecuteAsync(null);

        Assert.Equal("Играть", vm.PrimaryActionText);
        AssertServedFile(root, "Wow.exe");
        AssertServedFile(root, Path.Combine("Data", "common.MPQ"));
        Assert.Equal("user settings", File.ReadAllText(Path.Combine(root, "WTF", "Config.wtf")));
        Assert.False(File.Exists(Path.Combine(root, "Data", "old-patch.MPQ")));

        // A second check after updating must find nothing left to do.
        await vm.InitializeAsync();
        Assert.Equal("Играть", vm.PrimaryActionText);
        Assert.StartsWith("Версия клиента актуальна", vm.StatusText);

        // With the client current, the action launches the game. The absence of the
        // missing-Wow.exe message shows the exe is looked up in the client folder.
        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.DoesNotContain("Не найден Wow.exe", vm.StatusText);
    }

    [AvaloniaFact]
    public async Task Pause_HoldsTheUpdate_AddonsWait_AndResumeFinishesIt()
    {
        var root = await OutdatedClientAsync();
        var vm = new MainWindowViewModel();
        await vm.InitializeAsync();

        // The task is kept without awaiting so that the pause can be pressed while the update
        // runs.
        var update = vm.PrimaryActionCommand.ExecuteAsync(null);
        vm.PauseResumeCommand.Execute(null);
        // The delay gives the running update time to stop at the pause.
        await Task.Delay(300);

        Assert.Equal("Продолжить", vm.PauseResumeText);
        Assert.True(vm.IsUpdateInProgress);
        // On a busy machine the first file can finish before the press; the manifest's last one waits.
        Assert.False(File.Exists(Path.Combine(root, "WTF", "Config.wtf")));
        // Addon actions are refused with a message while the client update is in progress.
        await vm.Addons[0].ActionCommand.ExecuteAsync(null);
        Assert.Equal("Дождитесь окончания проверки/обновления клиента.", vm.Addons[0].StatusText);

        // A second press resumes, and the same update task then completes normally.
        vm.PauseResumeCommand.Execute(null);
        await update;
        Assert.Equal("Играть", vm.PrimaryActionText);
        AssertServedFile(root, "Wow.exe");
    }

    [AvaloniaFact]
    public async Task Cancel_StopsTheUpdate_AndItContinuesLater()
    {
        var root = await OutdatedClientAsync();
        var vm = new MainWindowViewModel();
        await vm.InitializeAsync();

        var update = vm.PrimaryActionCommand.ExecuteAsync(null);
        // The cancel button is visible as soon as the update has started.
        Assert.True(vm.IsCancelVisible);
        vm.CancelCommand.Execute(null);
        await update;

        Assert.Equal("Обновление отменено", vm.LeftTitle);
        Assert.Equal("Обновить", vm.PrimaryActionText);
        Assert.False(vm.IsCancelVisible);
        // Cancelling early leaves WTF/Config.wtf, the last file served, unwritten.
        Assert.False(File.Exists(Path.Combine(root, "WTF", "Config.wtf")));

        // Running the action again after a cancel still brings the client up to date.
        await vm.PrimaryActionCommand.ExecuteAsync(null);
        Assert.Equal("Играть", vm.PrimaryActionText);
        AssertServedFile(root, "Wow.exe");
    }

    [AvaloniaFact]
    public async Task Closing_DuringAnUpdate_AsksFirst()
    {
        await OutdatedClientAsync();
        var vm = new MainWindowViewModel();
        var window = Open(vm);
        await UntilAsync(() => vm.IsPrimaryActionEnabled);
        var update = vm.PrimaryActionCommand.ExecuteAsync(null);
        // The pause keeps the update in progress but idle, so the close request arrives
        // mid-update.
        vm.PauseResumeCommand.Execute(null);

        // Closing during an update opens a ConfirmDialog owned by the window instead of closing
        // it. Single fails if there is not exactly one.
        ConfirmDialog Ask()
        {
            window.Close();
            return window.OwnedWindows.OfType<ConfirmDialog>().Single();
        }

        // Dismissing the dialog keeps the window open and the update still running.
        Ask().FindControl<Button>("CancelBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await UntilAsync(() => window.OwnedWindows.Count == 0);
        Assert.True(window.IsVisible);
        Assert.True(vm.IsUpdateInProgress);

        // Confirming cancels the update, and the window closes once the update has stopped.
        Ask().FindControl<Button>("OkBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await update;
        Assert.Equal("Обновление отменено", vm.LeftTitle);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task Tabs_SwitchPanels_AndHighlightTheActiveOne()
    {
        var vm = new MainWindowViewModel();
        var window = Open(vm);
        var main = Find<Button>(window, b => b.Content is "Основная");
        var addons = Find<Button>(window, b => b.Content is "Аддоны");
        var news = Find<TextBlock>(window, t => t.Text == "Новости");
        // The font size picks the panel header rather than the tab button that shows the same
        // word.
        var addonsHeader = Find<TextBlock>(window, t => t.Text == "Аддоны" && t.FontSize == 22);

        Click(window, addons);
        Assert.True(vm.IsAddonsTab);
        Assert.False(news.IsEffectivelyVisible);
        Assert.True(addonsHeader.IsEffectivelyVisible);
        // The inactive tab takes the view-model's brush, and the active tab gets a different
        // background.
        Assert.Equal(main.Background, vm.MainTabBrush);
        Assert.NotEqual(main.Background, addons.Background);

        Click(window, main);
        Assert.True(news.IsEffectivelyVisible);
        Assert.False(addonsHeader.IsEffectivelyVisible);
        Assert.Equal(addons.Background, vm.AddonsTabBrush);
        // Waiting for start-up lets the view-model's background work finish before the window
        // closes.
        await UntilAsync(() => vm.IsPrimaryActionEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AddonRowButton_InstallsThenRemovesThatAddon()
    {
        var root = await OutdatedClientAsync();
        var vm = new MainWindowViewModel();
        var window = Open(vm);
        await UntilAsync(() => vm.IsPrimaryActionEnabled);
        // Switching tabs through the command shows the addon rows, so their buttons can be
        // hit-tested.
        vm.SelectAddonsTabCommand.Execute(null);
        var folder = Path.Combine(root, "Interface", "AddOns", "DBM-Core");

        // The first Установить button in the tree belongs to Addons[0], as the following asserts
        // show.
        Click(window, Find<Button>(window, b => b.Content is "Установить"));
        await UntilAsync(() => vm.Addons[0].IsInstalled);
        Assert.True(File.Exists(Path.Combine(folder, "DBM-Core.toc")));
        Assert.False(vm.Addons[1].IsInstalled);
        Assert.StartsWith("Доступно: 2. Установлено: 1.", vm.AddonsStatusText);

        // Once the addon is installed, its row's button reads Удалить, and clicking it removes the
        // folder again.
        Click(window, Find<Button>(window, b => b.Content is "Удалить"));
        await UntilAsync(() => !vm.Addons[0].IsInstalled);
        Assert.False(Directory.Exists(folder));
        window.Close();
    }

    [Fact]
    public void TestCode_LogsTheProcessIdToLauncherLog()
    {
        // global:: names the Process type declared outside any namespace, the same one
        // Program.Main calls.
        global::Process.TestCode();

        Assert.Contains($"Current process PID: {Environment.ProcessId}",
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.log")));
    }
}
