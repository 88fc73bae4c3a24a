/*
 * Redirects the per-user data folder to a fresh temporary folder before each test and restores the
 * variable and deletes the folder afterwards. This makes SettingsStore read and write
 * settings.json under that folder.
 */
using QalDesktop.App;

namespace QalDesktop.Tests;

/// <summary>
/// Points LocalApplicationData at a temporary folder through XDG_DATA_HOME; the only test class that
/// touches it.
/// </summary>
public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// The previous value is captured so Dispose can restore it; a null value removes the variable
    /// again.
    /// </summary>
    private readonly string? previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string folder = Directory.CreateTempSubdirectory("qal-settings-").FullName;

    public SettingsStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// The corrupt-file test writes directly to this path, where the store keeps its file.
    /// </summary>
    private string SettingsPath => Path.Combine(folder, "QAL Desktop", "settings.json");

    [Fact]
    public void Load_AddsMissingDefaultConnectionsAndFillsAnEmptyProviderKeepingSavedOnes()
    {
        var store = new SettingsStore();
        var saved = new QalSettings
        {
            UiLanguage = "pt-BR",
            Connections =
            [
                new AppConnection { Kind = "GitHub", Provider = "", Enabled = true, SelectedDestination = "qal/app" },
                new AppConnection { Kind = "jira", Provider = "jira-cloud" }
            ]
        };
        store.Save(saved);

        // Saved connections keep their order and fields, an empty provider is filled ("github"),
        // and the missing defaults are appended after them.
        var loaded = store.Load();

        Assert.Equal("pt-BR", loaded.UiLanguage);
        // InstallId must survive the round trip because the cloud client is built from it.
        Assert.Equal(saved.InstallId, loaded.InstallId);
        Assert.Equal(
            ["GitHub:github", "jira:jira-cloud", "Linear:linear", "GitLab:gitlab", "Azure DevOps:azure"],
            loaded.Connections.Select(item => item.Kind + ":" + item.Provider));
        Assert.True(loaded.Connections[0].Enabled);
        Assert.Equal("qal/app", loaded.Connections[0].SelectedDestination);
    }

    [Fact]
    public void Load_YieldsDefaultsForACorruptFileWithoutOverwritingIt()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        // Invalid JSON stands in for a damaged settings file.
        File.WriteAllText(SettingsPath, "{ not json");

        var loaded = new SettingsStore().Load();

        Assert.Equal("en", loaded.UiLanguage);
        Assert.Equal(AppConnection.CreateDefaults().Select(item => item.Kind), loaded.Connections.Select(item => item.Kind));
        // Load falls back to defaults in memory but must not rewrite the damaged file.
        Assert.Equal("{ not json", File.ReadAllText(SettingsPath));
    }
}
