/*
 * Keeps the last foreground window that belongs to another application. Each Sample call reads the
 * foreground window and returns early, keeping the previous value, when there is none or when it
 * belongs to this process. Otherwise it records the process name and the title, using the process
 * name when the title is blank. Current stays Unknown until the first sample that passes these
 * checks.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;

namespace QalDesktop.App;

internal sealed record ForegroundWindowInfo(string Application, string Title)
{
    public static ForegroundWindowInfo Unknown { get; } =
        new("Unknown application", "Unknown window");
}

internal sealed class ForegroundWindowTracker
{
    public ForegroundWindowInfo Current { get; private set; } =
        ForegroundWindowInfo.Unknown;

    public void Sample()
    {
        var handle = GetForegroundWindow();
        if (handle == IntPtr.Zero)
            return;

        GetWindowThreadProcessId(handle, out var processId);
        if (processId == Environment.ProcessId)
            return;

        var titleBuilder = new StringBuilder(1024);
        // Titles longer than 1023 characters are cut off, because the count includes the
        // terminating null.
        GetWindowText(handle, titleBuilder, titleBuilder.Capacity);
        var title = titleBuilder.ToString();
        try
        {
            using var process = Process.GetProcessById((int)processId);
            Current = new ForegroundWindowInfo(
                process.ProcessName,
                string.IsNullOrWhiteSpace(title) ? process.ProcessName : title);
        }
        catch (ArgumentException)
        {
            // This path is taken when the process exits between reading its id and opening it.
            Current = new ForegroundWindowInfo(
                "Unknown application",
                string.IsNullOrWhiteSpace(title) ? "Unknown window" : title);
        }
    }

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int count);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
}
