/*
 * Backs one row of an add-on list by holding a catalog entry and its installed flag, and exposing
 * button text and brushes derived from that flag and a busy flag. Setting IsInstalled or IsBusy
 * runs RefreshButton through the generated change hooks, so the label and colors follow both
 * flags. The command passes the row to the callback given at construction, and the command itself
 * sets neither flag.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using LauncherApp.Models;

namespace LauncherApp.ViewModels
{
    public sealed partial class AddonItemViewModel : ObservableObject
    {
        /// <summary>
        /// Receives this row each time the command runs, but only while IsBusy is false.
        /// </summary>
        private readonly Func<AddonItemViewModel, Task> _onAction;
        private static readonly IBrush InstallBrush = SolidColorBrush.Parse("#F2D27B");
        private static readonly IBrush InstallBorderBrush = SolidColorBrush.Parse("#FFE29A");
        private static readonly IBrush InstallForeground = SolidColorBrush.Parse("#1A1407");
        private static readonly IBrush RemoveBrush = SolidColorBrush.Parse("#E89A9A");
        private static readonly IBrush RemoveBorderBrush = SolidColorBrush.Parse("#F0B4B4");
        private static readonly IBrush RemoveForeground = SolidColorBrush.Parse("#3A1212");

        public AddonItemViewModel(AddonCatalogEntry entry, bool installed, Func<AddonItemViewModel, Task> onAction)
        {
            Entry = entry;
            Name = entry.Name;
            Description = entry.Description;
            IsInstalled = installed;
            _onAction = onAction;
            // An explicit call is needed because when installed is false the setter sees no
            // change, so the change hook never fires.
            RefreshButton();
        }

        public AddonCatalogEntry Entry { get; }

        /// <summary>
        /// Yields an empty string for a null or blank version; for example, "1.2" becomes "v1.2".
        /// </summary>
        public string VersionLabel =>
            string.IsNullOrWhiteSpace(Entry.Version) ? "" : $"v{Entry.Version}";

        [ObservableProperty]
        private bool isInstalled;

        partial void OnIsInstalledChanged(bool value) => RefreshButton();

        [ObservableProperty]
        private bool isBusy;

        partial void OnIsBusyChanged(bool value) => RefreshButton();

        /// <summary>
        /// These initial values match what RefreshButton produces for a row that is neither
        /// installed nor busy.
        /// </summary>
        [ObservableProperty]
        private string actionText = "Установить";

        [ObservableProperty]
        private string statusText;

        [ObservableProperty]
        private IBrush actionBrush = InstallBrush;

        [ObservableProperty]
        private IBrush actionBorderBrush = InstallBorderBrush;

        [ObservableProperty]
        private IBrush actionForeground = InstallForeground;

        [RelayCommand]
        private async Task ActionAsync()
        {
            // Repeated clicks while busy return without calling the callback.
            if (IsBusy) return;
            await _onAction(this);
        }

        private void RefreshButton()
        {
            if (IsBusy)
            {
                // The in-progress text is keyed by the current IsInstalled value, so an installed
                // row that is busy shows removal-in-progress text.
                ActionText = IsInstalled ? "Удаление…" : "Установка…";
            }
            else
            {
                ActionText = IsInstalled ? "Удалить" : "Установить";
            }

            // The colors depend only on IsInstalled, so they stay the same while busy.
            if (IsInstalled)
            {
                ActionBrush = RemoveBrush;
                ActionBorderBrush = RemoveBorderBrush;
                ActionForeground = RemoveForeground;
            }
            else
            {
                ActionBrush = InstallBrush;
                ActionBorderBrush = InstallBorderBrush;
                ActionForeground = InstallForeground;
            }
        }
    }
}
