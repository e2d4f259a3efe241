using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using LauncherApp.ViewModels;

namespace LauncherApp.Views;

public partial class MainWindow : Window
{
    private bool _allowClose;

    public MainWindow()
    {
        InitializeComponent();
        TryLoadBrandingAssets();

        // Initialization waits for the window to open and runs only when the DataContext is
        // already a MainWindowViewModel.
        Opened += async (_, __) =>
        {
            if (DataContext is MainWindowViewModel vm)
            {
                await vm.InitializeAsync();
            }
        };

        // ВАЖНО: предотвращаем закрытие окна, когда идёт обновление/загрузка.
        // Иначе операция продолжается "в никуда", и пользователь думает, что зависло.
        Closing += async (_, e) =>
        {
            // Set just before the second Close call, so that close passes straight through instead
            // of prompting again.
            if (_allowClose)
            {
                return;
            }

            if (DataContext is not MainWindowViewModel vm)
            {
                return;
            }

            // With no update running the close proceeds without confirmation.
            if (!vm.IsUpdateInProgress)
            {
                return;
            }

            // Пока идёт обновление — спрашиваем подтверждение.
            e.Cancel = true;

            var ok = await ConfirmDialog.Show(
                owner: this,
                message: "Идёт загрузка/обновление. Если закрыть лаунчер сейчас — обновление прервётся.\n\nЗакрыть лаунчер?",
                okText: "Закрыть",
                cancelText: "Отмена");

            if (!ok)
            {
                return;
            }

            // Set before Close() so the handler re-entered by that call returns at the first
            // check.
            _allowClose = true;

            // Сначала явно вызываем cancel, и только потом закрываем окно.
            vm.CancelCommand.Execute(null);

            // Разрешаем закрытие окна.
            Close();
        };
    }

    private void TryLoadBrandingAssets()
    {
        // ВАЖНО: фон должен грузиться ТОЛЬКО из папки с exe (bg.jpg) — не вшивать в сборку,
        // иначе без перекомпиляции фон не сменить. Размер обложки не ограничиваем — XAML выставит Stretch.
        try
        {
            var fromExe = Path.Combine(AppContext.BaseDirectory, "bg.jpg");
            if (File.Exists(fromExe))
            {
                BgImage.Source = new Bitmap(fromExe);
            }
            else
            {
                BgImage.IsVisible = false; // без bg.jpg в папке exe фон не показываем
            }
        }
        catch
        {
            BgImage.IsVisible = false;
        }

        try
        {
            var favPath = Path.Combine(AppContext.BaseDirectory, "launcher_favicon.png");
            if (File.Exists(favPath))
            {
                Icon = new WindowIcon(new Bitmap(favPath));
            }
            else
            {
                // Fallback icon from the assembly resources when no favicon sits next to the
                // executable; any failure leaves the default window icon.
                using var s = AssetLoader.Open(new Uri("avares://LauncherApp/Assets/avalonia-logo.ico"));
                Icon = new WindowIcon(s);
            }
        }
        catch
        {
            // ignore
        }
    }
}
