using System.Diagnostics;
using LauncherApp.Infrastructure;

/// <summary>
/// Sits in the global namespace, so inside other files the bare name Process can resolve here; the
/// body names System.Diagnostics.Process in full for that reason.
/// </summary>
public class Process
{
    public static void TestCode()
    {
        // Простая проверка работоспособности Process — просто выводим текущий PID
        var currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;
        AppLog.Line($"Current process PID: {currentPid}");
    }
}
