/*
 * Immutable news entry: the constructor stores five strings, of which only Content may be null.
 * HasTitle is false when the title is null, empty or whitespace.
 */
namespace LauncherApp.ViewModels
{
    public sealed class NewsItemViewModel
    {
        public string Title { get; }
        public string Summary { get; }
        public string? Content { get; }
        public string Date { get; }
        public string Tag { get; }

        public NewsItemViewModel(string title, string summary, string? content, string date, string tag)
        {
            Title = title;
            Summary = summary;
            Content = content;
            Date = date;
            Tag = tag;
        }

        public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
    }
}
