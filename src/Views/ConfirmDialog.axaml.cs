/*
 * Shows a modal confirmation window over an owner and reports whether its OK button closed it.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace LauncherApp.Views;

public partial class ConfirmDialog : Window
{
    /// <summary>
    /// Stays false unless OK is clicked, so closing the window any other way counts as cancel.
    /// </summary>
    private bool _result;

    public ConfirmDialog() {
        InitializeComponent();

        OkBtn.Click += (_, __) => { _result = true; Close(); };
        CancelBtn.Click += (_, __) => { _result = false; Close(); };
    }

    public static async System.Threading.Tasks.Task<bool> Show(Window owner, string message, string okText = "Закрыть", string cancelText = "Отмена") {
        var dlg = new ConfirmDialog();
        dlg.MessageText.Text = message;
        dlg.OkBtn.Content = okText;
        dlg.CancelBtn.Content = cancelText;
        // The await completes only after the window closes, so the result read next is final.
        await dlg.ShowDialog(owner);
        return dlg._result;
    }
}
