namespace LauncherApp.ViewModels
{
    /// <summary>Режим сортировки списка аддонов на главном экране.</summary>
    public enum AddonSortMode
    {
        /// <summary>По дате обновления в каталоге (новые сверху).</summary>
        ByUpdatedAt,

        /// <summary>По алфавиту (имя аддона).</summary>
        ByAlphabet,

        /// <summary>Сначала включённые, потом выключенные; внутри — как «по дате обновления».</summary>
        EnabledFirst,

        /// <summary>По размеру папки на диске, от больших к меньшим.</summary>
        BySize
    }
}
