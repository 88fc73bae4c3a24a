/*
 * Adds a rule-based review to a bug report using two flags the report already holds: whether a
 * screenshot exists and whether a UI element was selected. Apply merges default suspect areas into
 * the report's list, derives signals and explanatory texts from those flags, and returns a copy
 * that carries them.
 */
namespace QalDesktop.Core;

public static class LocalTechnicalReview
{
    public static SimpleReport Apply(SimpleReport report)
    {
        // Areas supplied by the report stay first, so they outrank the added defaults when the
        // list is trimmed.
        var likelyAreas = report.LikelyAreas.ToList();
        Add(likelyAreas, report.Context.SelectedElement is null ? "Application state / event handling" : "Selected control event handler");
        if (report.HasScreenshot) Add(likelyAreas, "Visual state around the captured interaction");
        Add(likelyAreas, "Regression around the reported workflow");
        // With five distinct existing areas and three new ones, only the first new one survives
        // the cap.
        var areas = likelyAreas.Take(6).ToArray();

        var usedSignals = new List<string> { "Verbal report" };
        if (report.Context.SelectedElement is not null) usedSignals.Add("Selected element");
        if (report.HasScreenshot) usedSignals.Add(report.Context.SelectedElement is null ? "Clean screenshot" : "Clean screenshot + smart region");

        // Both no-screenshot cases share one text, whatever the selection.
        var evidenceGaps = report.HasScreenshot
            ? report.Context.SelectedElement is null
                ? "Screenshot was captured without a selected object, so visual review remains application-level."
                : "Local image evidence helps focus investigation but does not prove semantic root cause from pixels alone."
            : "No screenshot was provided; suggestions use the verbal report and Windows context only.";
        var recommendedNext = report.HasScreenshot
            ? "Available local evidence was prioritized without claiming a confirmed root cause."
            : "No visual evidence was available; review remains intentionally conservative.";
        // The with expression builds a new record, so the passed-in report is left unchanged.
        return report with { LikelyAreas = areas, AiReview = new AiAssistantReview("QAL Local Evidence Fusion 0.3", "on-device", usedSignals, areas, recommendedNext, evidenceGaps) };
    }
    /// <summary>
    /// Ordinal case-insensitive matching skips entries that differ only in letter case.
    /// </summary>
    private static void Add(List<string> values, string value) { if (!values.Contains(value, StringComparer.OrdinalIgnoreCase)) values.Add(value); }
}
public sealed record CaptureContext(string Application,string WindowTitle,string WindowsVersion,string Resolution,DateTimeOffset Timestamp,SelectedElementInfo? SelectedElement=null);
public sealed record ScreenRectangle(int X,int Y,int Width,int Height);
public sealed record SelectedElementInfo(string Name,string ControlType,string AutomationId,string ClassName,string Framework,string Process,string Parent,string HelpText,bool IsEnabled,bool IsOffscreen,ScreenRectangle Bounds);
/// <summary>
/// Apply reads HasScreenshot and Context.SelectedElement to choose its signals and texts.
/// </summary>
public sealed record SimpleReport(string Title,string Type,string Severity,string Summary,string Expected,string Actual,IReadOnlyList<string> Steps,IReadOnlyList<string> LikelyAreas,CaptureContext Context,bool HasScreenshot,AiAssistantReview? AiReview=null);
