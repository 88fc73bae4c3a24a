/*
 * Reads and writes the app settings as indented JSON in a per-user local application data folder.
 * Load returns defaults when the file is missing or holds malformed JSON. Only for a file it
 * actually read does it fill a blank install id and add any default connections the file lacks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using QalDesktop.Core;

namespace QalDesktop.App;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string settingsPath;

    public SettingsStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QAL Desktop");
        settingsPath = Path.Combine(folder, "settings.json");
    }

    public QalSettings Load()
    {
        try
        {
            if (!File.Exists(settingsPath)) return new QalSettings();
            var settings = JsonSerializer.Deserialize<QalSettings>(File.ReadAllText(settingsPath), JsonOptions) ?? new QalSettings();
            MergeMissingConnections(settings);
            return settings;
        }
        catch (JsonException)
        {
            return new QalSettings();
        }
    }

    public void Save(QalSettings settings)
    {
        // Creates the folder on first save, because Load never creates it.
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }

    /// <summary>
    /// Matches defaults to stored connections by Kind, ignoring case. A missing kind is appended
    /// with its default, and an existing one keeps its settings except that a blank Provider is
    /// filled in.
    /// </summary>
    private static void MergeMissingConnections(QalSettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.InstallId)) settings.InstallId = Guid.NewGuid().ToString("N");
        settings.Connections ??= [];
        foreach (var fallback in AppConnection.CreateDefaults())
        {
            var existing = settings.Connections.FirstOrDefault(item => item.Kind.Equals(fallback.Kind, StringComparison.OrdinalIgnoreCase));
            if (existing is null) settings.Connections.Add(fallback);
            else if (string.IsNullOrWhiteSpace(existing.Provider)) existing.Provider = fallback.Provider;
        }
    }
}
