namespace QalDesktop.App;

/// <summary>
/// Which set of steps TutorialWindow shows.
/// </summary>
public enum TutorialTopic
{
    Capture,
    Review,
    Connections
}
