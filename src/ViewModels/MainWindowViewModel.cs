/*
 * Drives the launcher's main window through one update cycle: check, offer an update, download,
 * then launch the game, with the addon catalog and news feed loaded alongside. InitializeAsync
 * fetches the manifest, news and addon catalog together, resolves the client folder, builds a
 * patch plan and may stage and apply a launcher self-update before deciding the mode. The private
 * _mode field selects what the single primary button does, and the update, pause and cancel
 * commands share the plan, pause gate and cancellation source that StartUpdateAsync sets up. Addon
 * install and removal are refused while a check or update is running.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using LauncherApp.Models;
using LauncherApp.Services;
using LauncherApp.Utils;

namespace LauncherApp.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly ManifestService _manifestService;
    private readonly NewsService _newsService;
    private readonly PatchService _patchService;
    private readonly AddonCatalogService _addonService;
    /// <summary>
    /// One HttpClient is shared by all four services and by the launcher self-update, so every
    /// request goes through the same client instance.
    /// </summary>
    private readonly System.Net.Http.HttpClient _http = new();

    // LAUNCHER_PATCH_URL задаёт другой patch-сервер (например, локальную заглушку).
    private static readonly Uri PatchBaseUri = new(Environment.GetEnvironmentVariable("LAUNCHER_PATCH_URL") is { Length: > 0 } url
        ? url.TrimEnd('/') + "/"
        : "https://patch.launcher-host.example/current/");
    private static readonly Uri ManifestUri = new(PatchBaseUri, "manifest.json");
    private static readonly Uri NewsUri = new(PatchBaseUri, "news.md");
    private static readonly Uri AddonCatalogUri = new(PatchBaseUri, "addons/catalog.json");

    /// <summary>
    /// Checking and Error both make the primary button re-run the check, Ready launches the game
    /// and UpdateAvailable starts the download; Updating makes it do nothing.
    /// </summary>
    private enum Mode { Checking, UpdateAvailable, Updating, Ready, Error }

    /// <summary>
    /// Passed to the patch service for the whole download; PauseResume resets it to pause and sets
    /// it to resume.
    /// </summary>
    private readonly AsyncManualResetEvent _pauseGate = new();
    /// <summary>
    /// Exists only while an update runs; it is null at other times, so Cancel is then a no-op.
    /// </summary>
    private CancellationTokenSource? _updateCts;
    /// <summary>
    /// Built from the latest manifest and the resolved client folder; a cancelled run keeps it, so
    /// a retry reuses the same plan.
    /// </summary>
    private PatchPlan? _plan;
    /// <summary>
    /// Empty until InitializeAsync resolves it; addon actions treat an empty or missing folder as
    /// "client not found".
    /// </summary>
    private string _gameRoot = "";
    private AddonCatalog? _addonCatalog;

    public ObservableCollection<AddonItemViewModel> Addons { get; } = new();

    public ObservableCollection<NewsItemViewModel> NewsItems { get; } = new();

    [ObservableProperty] private string windowTitle = "";
    [ObservableProperty] private string leftTitle = "";
    [ObservableProperty] private string statusText = "";
    [ObservableProperty] private string processingText = "";
    [ObservableProperty] private string statsLeft = "";
    [ObservableProperty] private string statsRight = "";
    [ObservableProperty] private string hintText = "";
    [ObservableProperty] private string newsText = "";

    [ObservableProperty] private string primaryActionText = "";
    [ObservableProperty] private bool isPrimaryActionEnabled;
    [ObservableProperty] private string pauseResumeText = "";
    [ObservableProperty] private bool isPauseResumeVisible;
    [ObservableProperty] private bool isCancelVisible;

    [ObservableProperty] private string progressCaption = "";
    [ObservableProperty] private string progressText = "";
    [ObservableProperty] private double progressPercent;

    [ObservableProperty] private bool isMainTab = true;
    [ObservableProperty] private bool isAddonsTab;
    [ObservableProperty] private IBrush mainTabBrush = TabIdleBrush;
    [ObservableProperty] private IBrush addonsTabBrush = TabIdleBrush;
    [ObservableProperty] private IBrush mainTabForeground = TabIdleForeground;
    [ObservableProperty] private IBrush addonsTabForeground = TabIdleForeground;
    [ObservableProperty] private string addonsStatusText = "";

    private static readonly IBrush TabActiveBrush = SolidColorBrush.Parse("#F2D27B");
    private static readonly IBrush TabIdleBrush = SolidColorBrush.Parse("#E02C313E");
    private static readonly IBrush TabActiveForeground = SolidColorBrush.Parse("#1A1407");
    private static readonly IBrush TabIdleForeground = SolidColorBrush.Parse("#F5F5F5");

    /// <summary>
    /// Both values are computed from _mode rather than stored, so they reflect whatever state the
    /// last transition set.
    /// </summary>
    public bool IsBusy => _mode is Mode.Checking or Mode.Updating;

    public bool IsUpdateInProgress => _mode == Mode.Updating;

    private Mode _mode = Mode.Checking;

    public MainWindowViewModel()
    {
        // The services are created here so that they receive the shared HttpClient before any
        // request is made.
        _manifestService = new ManifestService(_http);
        _newsService = new NewsService(_http);
        _patchService = new PatchService(_http);
        _addonService = new AddonCatalogService(_http);

        WindowTitle = "Melnevik Launcher";
        LeftTitle = "Готово";
        StatusText = "Проверяем обновления…";
        ProcessingText = "";
        NewsText = "";
        HintText = "Лаунчер скачивает файлы по манифесту и не перезаписывает WTF/Cache/Logs.";
        ProgressCaption = "Статус";
        ProgressText = "—";
        ProgressPercent = 0;
        // The initial texts are placeholders that InitializeAsync overwrites as soon as it runs.
        PrimaryActionText = "Проверка…";
        PauseResumeText = "Пауза";
        AddonsStatusText = "Загрузка каталога аддонов…";
        IsMainTab = true;
        // The brushes must be derived once here, because the field initializers give both tabs the
        // idle colours even though the main tab starts selected.
        RefreshTabBrushes();
    }

    [RelayCommand]
    private void SelectMainTab()
    {
        IsMainTab = true;
        IsAddonsTab = false;
        RefreshTabBrushes();
    }

    [RelayCommand]
    private void SelectAddonsTab()
    {
        IsMainTab = false;
        IsAddonsTab = true;
        RefreshTabBrushes();
    }

    /// <summary>
    /// Both the background and the text colour of each tab follow its selection flag, so the
    /// selected tab is always drawn with the active pair and the other with the idle pair.
    /// </summary>
    private void RefreshTabBrushes()
    {
        MainTabBrush = IsMainTab ? TabActiveBrush : TabIdleBrush;
        AddonsTabBrush = IsAddonsTab ? TabActiveBrush : TabIdleBrush;
        MainTabForeground = IsMainTab ? TabActiveForeground : TabIdleForeground;
        AddonsTabForeground = IsAddonsTab ? TabActiveForeground : TabIdleForeground;
    }

    public async Task InitializeAsync()
    {
        _mode = Mode.Checking;
        LeftTitle = "Проверка";
        StatusText = "Загружаем манифест и новости…";
        IsPrimaryActionEnabled = false;
        IsPauseResumeVisible = false;
        IsCancelVisible = false;
        ProgressCaption = "Проверка";
        ProgressText = "—";
        ProgressPercent = 0;

        // No cancellation is wired into the check itself; only the later update gets a token that
        // Cancel can fire.
        var ct = CancellationToken.None;
        // All three downloads are started before any await, so they run concurrently; awaiting
        // them afterwards only collects the results.
        var manifestTask = _manifestService.DownloadManifestAsync(ManifestUri, ct);
        var newsTask = _newsService.DownloadNewsAsync(NewsUri, ct);
        var catalogTask = _addonService.DownloadCatalogAsync(AddonCatalogUri, ct);
        var manifest = await manifestTask;
        var newsRaw = (await newsTask).Trim();
        NewsText = newsRaw;
        RebuildNewsItems(newsRaw);
        _addonCatalog = await catalogTask;

        // The folder must be known before the addon list is built and before BuildPlan, since both
        // read _gameRoot.
        _gameRoot = await ResolveGameRootAsync();

        // The addon list is rebuilt even when the manifest fails, so the addon tab still works
        // without a patch plan.
        RebuildAddonList();

        if (manifest == null)
        {
            _mode = Mode.Error;
            LeftTitle = "Ошибка";
            StatusText = "Не удалось загрузить манифест. Проверьте подключение или попробуйте позже.";
            PrimaryActionText = "Повторить";
            IsPrimaryActionEnabled = true;
            return;
        }

        // From here on _plan is non-null, which StartUpdateAsync relies on.
        _plan = _patchService.BuildPlan(manifest, _gameRoot);

        // Обновление лаунчера — через staging и перезапуск другим процессом.
        var launcherProgress = new Progress<(long done, long total)>(p =>
        {
            StatusText = "Скачиваем обновление лаунчера…";
            ProgressCaption = "Обновление лаунчера";
            ProgressText = p.total > 0 ? $"{FormatMb(p.done)} / {FormatMb(p.total)}" : FormatMb(p.done);
            ProgressPercent = p.total > 0
                ? Math.Clamp((double)p.done / p.total * 100.0, 0, 100)
                : 0;
        });

        var (stageResult, stageMessage) = await LauncherUpdateService.StageFromManifestAsync(
            _http, manifest, _gameRoot, launcherProgress, ct);
        // Staged and RequireManualExit are treated alike: both attempt to hand over to the pending
        // launcher and quit.
        if (stageResult is LauncherUpdateService.StageResult.Staged or LauncherUpdateService.StageResult.RequireManualExit)
        {
            StatusText = stageMessage ?? "Обновление лаунчера — перезапуск…";
            ProgressCaption = "Обновление лаунчера";
            ProgressText = "Перезапуск…";
            ProgressPercent = 100;

            if (LauncherUpdateService.TryApplyPendingAndExit(_gameRoot))
            {
                // Environment.Exit ends the process, so the return after it is only reached in
                // principle.
                Environment.Exit(0);
                return;
            }
            // Если по какой-то причине запустить апплаер не вышло — даём обратную связь и продолжаем инициализацию.
            StatusText = "Не удалось применить обновление лаунчера автоматически. Закройте лаунчер и запустите снова.";
        }
        else if (stageResult == LauncherUpdateService.StageResult.Failed && !string.IsNullOrWhiteSpace(stageMessage))
        {
            StatusText = stageMessage;
        }

        // The progress fields are reset because the launcher download may have left them showing
        // its own figures.
        ProgressCaption = "Проверка";
        ProgressText = "—";
        ProgressPercent = 0;

        var hasWow = File.Exists(Path.Combine(_gameRoot, "Wow.exe"));

        // An empty plan with nothing to download or delete means the client already matches the
        // manifest.
        if (_plan.ToDownload.Count == 0 && _plan.ToDelete.Count == 0)
        {
            _mode = Mode.Ready;
            LeftTitle = "Готово";
            // A failed launcher stage with a message keeps that message visible and appends the
            // client version, instead of replacing it with the up-to-date text.
            StatusText = stageResult == LauncherUpdateService.StageResult.Failed && !string.IsNullOrWhiteSpace(stageMessage)
                ? stageMessage + " Клиент: " + manifest.Version + "."
                : "Версия клиента актуальна (" + manifest.Version + ").";
            ProcessingText = "";
            StatsLeft = "Обновлений нет";
            StatsRight = "Манифест: " + manifest.Version;
            PrimaryActionText = "Играть";
            IsPrimaryActionEnabled = true;
            IsPauseResumeVisible = false;
            IsCancelVisible = false;
            ProgressCaption = "Готово";
            ProgressText = "—";
            ProgressPercent = 0;
            return;
        }

        // For example, 52428800 bytes gives 52428800 / 1024 / 1024 = 50.00 MB.
        var totalMb = _plan.TotalBytesToDownload / 1024d / 1024d;
        _mode = Mode.UpdateAvailable;
        LeftTitle = "Доступно обновление";
        // Without Wow.exe in the folder the whole plan is presented as a full client download, and
        // the button reads "Скачать" instead of "Обновить".
        StatusText = hasWow
            ? $"Найдено изменений: {_plan.ToDownload.Count} файлов к докачке."
            : "Папка клиента пустая/не выбрана — будет скачан полный клиент по манифесту.";
        ProcessingText = "";
        StatsLeft = $"К скачиванию: {totalMb:0.00} MB";
        StatsRight = "Манифест: " + manifest.Version;
        PrimaryActionText = hasWow ? "Обновить" : "Скачать";
        IsPrimaryActionEnabled = true;
        IsPauseResumeVisible = false;
        IsCancelVisible = false;
        ProgressCaption = "Готово к обновлению";
        ProgressText = $"{totalMb:0.00} MB";
        ProgressPercent = 0;
    }

    /// <summary>
    /// Blocks are separated by blank lines after CRLF is turned into LF; each block becomes one
    /// news item, with an optional title taken from its first line.
    /// </summary>
    private void RebuildNewsItems(string raw)
    {
        NewsItems.Clear();
        if (string.IsNullOrWhiteSpace(raw))
            return;

        var blocks = raw.Replace("\r\n", "\n")
            .Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        for (var i = 0; i < blocks.Length; i++)
        {
            var block = blocks[i].Trim();
            if (block.Length == 0)
                continue;

            var lines = block.Split('\n');
            string title, body;
            var first = lines[0].Trim();
            // A first line counts as a title only if it has 1 to 64 characters, is not a bullet or
            // "-" line, does not start with "P.S." and has at least one line after it; for example
            // "Patch notes\n• fixed login" gives the title "Patch notes" and the body "• fixed
            // login".
            if (first.Length > 0 && first.Length <= 64 && !first.StartsWith('•') && !first.StartsWith('-') &&
                !first.StartsWith("P.S.", StringComparison.OrdinalIgnoreCase) && lines.Length > 1)
            {
                title = first;
                body = string.Join("\n", lines.Skip(1).Select(l => l.TrimEnd())).Trim();
            }
            else
            {
                // Single-line blocks and blocks that start like list items are kept whole as the
                // body, with no title.
                title = "";
                body = block;
            }

            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(body))
                continue;

            // The divider and the title line follow HasTitle in the news template.
            NewsItems.Add(new NewsItemViewModel(title, body, null, "", ""));
        }
    }

    /// <summary>
    /// Also called after a finished update, so installed flags are re-read from disk once the
    /// client files have changed.
    /// </summary>
    private void RebuildAddonList()
    {
        Addons.Clear();
        if (_addonCatalog?.Addons == null || _addonCatalog.Addons.Length == 0)
        {
            AddonsStatusText = "Каталог аддонов недоступен. Проверьте подключение к patch-серверу.";
            return;
        }

        foreach (var entry in _addonCatalog.Addons)
        {
            // Installation is only checked when a folder is known; otherwise every addon shows as
            // not installed.
            var installed = !string.IsNullOrWhiteSpace(_gameRoot)
                && AddonCatalogService.IsInstalled(_gameRoot, entry);
            // Each item gets OnAddonActionAsync as its callback, so every install or uninstall
            // request comes back through this view model's guards.
            Addons.Add(new AddonItemViewModel(entry, installed, OnAddonActionAsync));
        }

        var installedCount = Addons.Count(a => a.IsInstalled);
        AddonsStatusText = $"Доступно: {Addons.Count}. Установлено: {installedCount}. "
            + "Установка кладёт файлы в Interface/AddOns. Удаление убирает только папки аддона (SavedVariables не трогаем).";
    }

    /// <summary>
    /// Toggles one addon: installed ones are removed, missing ones are downloaded from the patch
    /// base URI, and the summary counts are refreshed afterwards.
    /// </summary>
    private async Task OnAddonActionAsync(AddonItemViewModel item)
    {
        if (string.IsNullOrWhiteSpace(_gameRoot) || !Directory.Exists(_gameRoot))
        {
            item.StatusText = "Не найдена папка клиента.";
            return;
        }

        // Addon files live inside the client folder, so changes are refused while the client is
        // being checked or patched.
        if (_mode is Mode.Checking or Mode.Updating)
        {
            item.StatusText = "Дождитесь окончания проверки/обновления клиента.";
            return;
        }

        // IsBusy is set before the work starts and is cleared in finally, so the item is released
        // on success, on failure and on error alike.
        item.IsBusy = true;
        item.StatusText = null;
        try
        {
            if (item.IsInstalled)
            {
                AddonCatalogService.Uninstall(_gameRoot, item.Entry);
                item.IsInstalled = false;
                item.StatusText = "Удалено.";
            }
            else
            {
                var progress = new Progress<(long done, long total)>(p =>
                {
                    item.StatusText = p.total > 0
                        ? $"Скачивание {FormatMb(p.done)} / {FormatMb(p.total)}"
                        : $"Скачивание {FormatMb(p.done)}";
                });
                await _addonService.InstallAsync(
                    _gameRoot, PatchBaseUri, item.Entry, progress, CancellationToken.None);
                item.IsInstalled = true;
                item.StatusText = "Установлено. Перезапустите игру, если она запущена.";
            }
            // The counts are recomputed from the in-memory flags rather than from disk, and this
            // shorter text drops the install/remove explanation shown after a full rebuild.
            var installedCount = Addons.Count(a => a.IsInstalled);
            AddonsStatusText = $"Доступно: {Addons.Count}. Установлено: {installedCount}.";
        }
        catch (Exception ex)
        {
            // Failures are reported only on the item, leaving the window's own state and mode
            // untouched.
            item.StatusText = "Ошибка: " + ex.Message;
        }
        finally
        {
            item.IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PrimaryActionAsync()
    {
        // Checking is included so that the button can restart a check; while Updating no branch
        // matches and the press is ignored.
        if (_mode is Mode.Checking or Mode.Error)
        {
            await InitializeAsync();
            return;
        }

        if (_mode == Mode.Ready)
        {
            LaunchGame();
            return;
        }

        if (_mode == Mode.UpdateAvailable)
        {
            await StartUpdateAsync();
            return;
        }
    }

    [RelayCommand]
    private void PauseResume()
    {
        if (_mode != Mode.Updating)
            return;

        // A set gate means the download is running; the resume branch restores only the button
        // caption, not the status text.
        if (_pauseGate.IsSet)
        {
            _pauseGate.Reset();
            PauseResumeText = "Продолжить";
            StatusText = "Пауза. Нажмите «Продолжить», чтобы возобновить.";
        }
        else
        {
            _pauseGate.Set();
            PauseResumeText = "Пауза";
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        _updateCts?.Cancel();
    }

    /// <summary>
    /// Runs the current plan with a fresh cancellation source and an open pause gate, then moves to
    /// Ready, UpdateAvailable or Error depending on how ApplyUpdateAsync finishes.
    /// </summary>
    private async Task StartUpdateAsync()
    {
        // Without a plan (for example after a failed manifest download) a full check is run
        // instead of an update.
        if (_plan == null)
        {
            await InitializeAsync();
            return;
        }

        _mode = Mode.Updating;
        // Opening the gate first ensures that a pause left over from an earlier run does not block
        // the new one.
        _pauseGate.Set();
        _updateCts = new CancellationTokenSource();

        LeftTitle = "Идёт обновление";
        StatusText = "Подготовка…";
        IsPrimaryActionEnabled = false;
        IsCancelVisible = true;
        IsPauseResumeVisible = true;
        PauseResumeText = "Пауза";
        ProgressCaption = "Загрузка";
        ProgressText = "—";
        ProgressPercent = 0;

        var progress = new Progress<PatchProgress>(p =>
        {
            ProcessingText = string.IsNullOrWhiteSpace(p.CurrentPath) ? "" : $"Обрабатывается: {p.CurrentPath}";
            var total = p.TotalBytes;
            // Reports without a known total only update the file name; for example 31457280 of
            // 125829120 bytes shows "30.00 MB / 120.00 MB" and 25.0%.
            if (total > 0)
            {
                var pct = Math.Clamp((double)p.DoneBytes / total * 100.0, 0, 100);
                ProgressPercent = pct;
                ProgressText = $"{FormatMb(p.DoneBytes)} / {FormatMb(total)}";
                StatsLeft = $"Файлов: {_plan.ToDownload.Count}";
                StatsRight = $"{pct:0.0}%";
            }
        });

        try
        {
            await _patchService.ApplyUpdateAsync(_plan, _pauseGate, progress, _updateCts.Token);

            _mode = Mode.Ready;
            LeftTitle = "Готово";
            StatusText = "Обновление завершено.";
            ProcessingText = "";
            PrimaryActionText = "Играть";
            IsPrimaryActionEnabled = true;
            IsPauseResumeVisible = false;
            IsCancelVisible = false;
            ProgressCaption = "Готово";
            RebuildAddonList();
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns to UpdateAvailable with the plan kept, so pressing "Обновить"
            // starts the same plan again.
            _mode = Mode.UpdateAvailable;
            LeftTitle = "Обновление отменено";
            StatusText = "Загрузка прервана. Можно продолжить позже.";
            IsPrimaryActionEnabled = true;
            PrimaryActionText = "Обновить";
            IsPauseResumeVisible = false;
            IsCancelVisible = false;
            ProgressCaption = "Отменено";
        }
        catch (Exception ex)
        {
            // Other failures go to Error, where the primary button re-runs the full check and
            // rebuilds the plan.
            _mode = Mode.Error;
            LeftTitle = "Ошибка";
            StatusText = "Не удалось обновиться: " + ex.Message;
            IsPrimaryActionEnabled = true;
            PrimaryActionText = "Повторить";
            IsPauseResumeVisible = false;
            IsCancelVisible = false;
            ProgressCaption = "Ошибка";
        }
        finally
        {
            // Disposing and nulling the source in finally makes Cancel a no-op once the run is
            // over, whatever the outcome.
            _updateCts?.Dispose();
            _updateCts = null;
        }
    }

    private void LaunchGame()
    {
        try
        {
            var root = _gameRoot;
            var wow = Path.Combine(root, "Wow.exe");
            if (!File.Exists(wow))
            {
                StatusText = "Не найден Wow.exe рядом с лаунчером. Поместите лаунчер в папку клиента.";
                return;
            }

            // A pending launcher binary is applied before the game starts; if the hand-over fails,
            // the game is started anyway.
            var pendingPath = Path.Combine(root, "LauncherApp.exe.pending");
            if (File.Exists(pendingPath))
            {
                StatusText = "Обновление лаунчера… перезапуск.";
                if (LauncherUpdateService.TryApplyPendingAndExit(root))
                {
                    Environment.Exit(0);
                    return;
                }
            }

            // The game is started through the shell with the client folder as its working
            // directory.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = wow,
                WorkingDirectory = root,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusText = "Не удалось запустить игру: " + ex.Message;
        }
    }

    /// <summary>
    /// For example, 1572864 bytes gives "1.50 MB"; the decimal separator follows the current
    /// culture.
    /// </summary>
    private static string FormatMb(long bytes) => $"{bytes / 1024d / 1024d:0.00} MB";

    /// <summary>
    /// Chooses the client folder in order of priority: the launcher's own folder if it looks like a
    /// client or launcher install, then a saved path that still contains Wow.exe, and otherwise the
    /// launcher folder again. The choice is saved unless the saved path was used as it is.
    /// </summary>
    private static async Task<string> ResolveGameRootAsync()
    {
        // Missing or unreadable settings fall back to a new LauncherSettings, so a first run
        // follows the same rules.
        var settings = await JsonStore.ReadAsync<LauncherSettings>(AppPaths.GetSettingsPath()) ?? new LauncherSettings();
        var exeDir = AppContext.BaseDirectory;

        // Папка exe — клиент, если в ней есть Wow.exe или файлы самого лаунчера
        // (`bg.jpg` + `launcher_favicon.png`).
        if (HasClientIndicator(exeDir) || HasLauncherArtifacts(exeDir))
        {
            settings.GamePath = exeDir;
            await JsonStore.WriteAsync(AppPaths.GetSettingsPath(), settings);
            return exeDir;
        }

        var configured = settings.GamePath;
        if (!string.IsNullOrWhiteSpace(configured) && Directory.Exists(configured) &&
            HasClientIndicator(configured))
        {
            return configured;
        }

        // When neither check passes, the launcher folder is saved as the game path, which then
        // shows up as a full client download.
        settings.GamePath = exeDir;
        await JsonStore.WriteAsync(AppPaths.GetSettingsPath(), settings);
        return exeDir;
    }

    internal static bool HasClientIndicator(string dir)
        => File.Exists(Path.Combine(dir, "Wow.exe"));

    /// <summary>
    /// Both image files must be present; one of them alone does not mark the folder.
    /// </summary>
    internal static bool HasLauncherArtifacts(string dir)
        => File.Exists(Path.Combine(dir, "bg.jpg")) && File.Exists(Path.Combine(dir, "launcher_favicon.png"));
}
