/*
 * Holds the user's preferences with defaults set by property initializers. A fresh instance gets
 * an English interface, en-US speech, no recording retention, a new install id and five disabled
 * connections.
 */
namespace QalDesktop.App;

public sealed class QalSettings
{
    public bool KeepVoiceRecordings { get; set; }
    public string UiLanguage { get; set; } = "en";
    public string SpeechLanguage { get; set; } = "en-US";
    public string AccountEmail { get; set; } = string.Empty;
    /// <summary>
    /// Each construction generates a different 32-hex-digit id with no hyphens. The id stays stable
    /// across runs only if a saved value is assigned over it.
    /// </summary>
    public string InstallId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// CreateDefaults builds a new list on every call, so settings instances never share connection
    /// objects.
    /// </summary>
    public List<AppConnection> Connections { get; set; } = AppConnection.CreateDefaults();
}

public sealed class AppConnection
{
    public bool Enabled { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string LastStatus { get; set; } = "Not configured";
    public string SelectedDestination { get; set; } = string.Empty;
    public string SelectedDestinationLabel { get; set; } = string.Empty;

    public static List<AppConnection> CreateDefaults() =>
    [
        new AppConnection { Kind = "GitHub", Provider = "github" },
        new AppConnection { Kind = "Jira", Provider = "jira" },
        new AppConnection { Kind = "Linear", Provider = "linear" },
        new AppConnection { Kind = "GitLab", Provider = "gitlab" },
        new AppConnection { Kind = "Azure DevOps", Provider = "azure" }
    ];
}
