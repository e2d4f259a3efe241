/*
 * Represents one add-on row for the list. The constructor copies the descriptive fields and the
 * two pending flags, and stores the two commands the caller passes in. The remaining properties
 * are computed on each read from Enabled, PendingEnable and PendingDisable: the button caption,
 * the pending text and the toggle brush set. These computed values depend only on constructor
 * arguments.
 */
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LauncherApp.ViewModels
{
    public enum AddonItemKind
    {
        Plugin,   // игровые плагины (DLL). Требуют перезапуск FiveM
        Resource  // obj-резурсы (папки resources). Могут требовать ensure в чат
    }

    /// <summary>
    /// Row for one add-on. The descriptive fields are fixed at construction; the install state,
    /// busy flag, status text and action button raise change notifications.
    /// </summary>
    public sealed partial class AddonItemViewModel : ObservableObject
    {
        /// <summary>
        /// The neutral brush set styles the toggle when the add-on is enabled, and the accent set
        /// below styles it when the add-on is disabled. These brushes are immutable statics, so
        /// every row shares the same six instances.
        /// </summary>
        private static readonly IBrush NeutralBackground = new ImmutableSolidColorBrush(Color.Parse("#E02C313E"));
        private static readonly IBrush NeutralBorder = new ImmutableSolidColorBrush(Color.Parse("#55FFFFFF"));
        private static readonly IBrush NeutralForeground = new ImmutableSolidColorBrush(Color.Parse("#FFF5F5F5"));
        private static readonly IBrush AccentBackground = new ImmutableSolidColorBrush(Color.Parse("#FFF2D27B"));
        private static readonly IBrush AccentBorder = new ImmutableSolidColorBrush(Color.Parse("#FFFFE39A"));
        private static readonly IBrush AccentForeground = new ImmutableSolidColorBrush(Color.Parse("#FF1A1407"));

        public string Id { get; }
        public string Name { get; }
        public string Version { get; }
        public string Description { get; }
        public string[] Authors { get; }
        public string LicenseName { get; }
        public string LicenseUrl { get; }
        public bool GostCompliant { get; }
        public bool Enabled { get; }

        /// <summary>Формат каталога / поддержки (маппинг item.type.code → kind).</summary>
        public AddonItemKind Kind { get; }

        /// <summary>Устаревшая бета (item.meta.is_outdated) — ниже по сортировке.</summary>
        public bool IsOutdated { get; }

        public bool PendingEnable { get; }
        public bool PendingDisable { get; }

        public IReadOnlyList<string> Tags { get; }

        public IRelayCommand ShowDetailsCommand { get; }
        public IRelayCommand ToggleCommand { get; }

        /// <summary>
        /// The row keeps the two commands exactly as given and does not create them.
        /// </summary>
        public AddonItemViewModel(
            string id,
            string name,
            string version,
            string description,
            string[]? authors,
            string? licenseName,
            string? licenseUrl,
            bool gostCompliant,
            bool enabled,
            AddonItemKind kind,
            bool isOutdated,
            string[]? tags,
            bool pendingEnable,
            bool pendingDisable,
            IRelayCommand showDetailsCommand,
            IRelayCommand toggleCommand)
        {
            Id = id;
            Name = name;
            Version = version;
            Description = description;
            // After construction, a null authors or tags argument becomes an empty array and a
            // null license name or URL becomes an empty string, so these four properties are never
            // null.
            Authors = authors ?? System.Array.Empty<string>();
            LicenseName = licenseName ?? string.Empty;
            LicenseUrl = licenseUrl ?? string.Empty;
            GostCompliant = gostCompliant;
            Enabled = enabled;
            Kind = kind;
            IsOutdated = isOutdated;
            Tags = tags ?? System.Array.Empty<string>();
            PendingEnable = pendingEnable;
            PendingDisable = pendingDisable;
            ShowDetailsCommand = showDetailsCommand;
            ToggleCommand = toggleCommand;
        }

        /// <summary>
        /// The caption names the action, not the current state, so an enabled add-on shows the
        /// switch-off text.
        /// </summary>
        public string ToggleButton => Enabled ? "Выключить" : "Включить";

        /// <summary>Есть отложенное включение/выключение — переключатель недоступен до перезапуска.</summary>
        public bool HasPendingChange => PendingEnable || PendingDisable;

        /// <summary>
        /// PendingEnable is checked first, so if both flags are true the enable message is shown.
        /// If neither flag is set, the text is empty.
        /// </summary>
        public string PendingText => PendingEnable
            ? "Включится после перезапуска"
            : PendingDisable ? "Выключится после перезапуска" : string.Empty;

        /// <summary>
        /// For example, Enabled = false selects AccentBackground, AccentBorder and
        /// AccentForeground, which highlights the switch-on button.
        /// </summary>
        public IBrush ToggleBackground => Enabled ? NeutralBackground : AccentBackground;
        public IBrush ToggleBorderBrush => Enabled ? NeutralBorder : AccentBorder;
        public IBrush ToggleForeground => Enabled ? NeutralForeground : AccentForeground;
    }
}
