using System.IO;
using NAudio.Wave;

namespace QalDesktop.App;

/// <summary>
/// Records the default microphone into a new WAV in LocalAppData\QAL Desktop\Recordings, as PCM
/// 16 kHz 16-bit mono, the format System.Speech's SetInputToWaveFile reads.
/// </summary>
internal sealed class VoiceRecorder : IDisposable
{
    private readonly object gate = new();
    private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private WaveIn? device;
    private WaveFileWriter? writer;
    private string path = string.Empty;

    /// <summary>
    /// Throws when the system has no input device, so the caller can say so and stay usable.
    /// </summary>
    public void Start()
    {
        if (WaveIn.DeviceCount == 0)
            throw new InvalidOperationException(QalLocalization.T("No microphone was found.", "Nenhum microfone foi encontrado."));

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QAL Desktop", "Recordings");
        Directory.CreateDirectory(folder);
        path = Path.Combine(folder, $"QAL_{DateTime.Now:yyyyMMdd_HHmmss_fff}.wav");
        device = new WaveIn { WaveFormat = new WaveFormat(16000, 16, 1) };
        writer = new WaveFileWriter(path, device.WaveFormat);
        // Buffers arrive on the recording thread; the lock keeps them from racing Dispose.
        device.DataAvailable += (_, e) => { lock (gate) writer?.Write(e.Buffer, 0, e.BytesRecorded); };
        device.RecordingStopped += (_, e) =>
        {
            // Disposing the writer completes the WAV header before the path is handed out.
            lock (gate) { writer?.Dispose(); writer = null; }
            if (e.Exception is null) stopped.TrySetResult();
            else stopped.TrySetException(e.Exception);
        };
        try
        {
            device.StartRecording();
        }
        catch
        {
            Dispose();
            File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// Stops recording and returns the full path of the completed WAV.
    /// </summary>
    public async Task<string> StopAndSaveAsync()
    {
        if (device is null) throw new InvalidOperationException(QalLocalization.T("No recording is in progress.", "Nenhuma gravação em andamento."));
        device.StopRecording();
        await stopped.Task;
        return path;
    }

    /// <summary>
    /// Safe when never started, after a stop, and when called twice.
    /// </summary>
    public void Dispose()
    {
        device?.Dispose();
        device = null;
        lock (gate) { writer?.Dispose(); writer = null; }
    }
}
