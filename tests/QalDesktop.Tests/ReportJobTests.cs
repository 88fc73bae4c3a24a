/*
 * Exercises SimpleReportGenerator end to end: Generate builds a report from a description and a
 * CaptureContext, and FormatStandard, FormatTechnical and FormatEvidence each render it as text
 * that the tests check line by line. The technical test first passes the report through
 * LocalTechnicalReview.Apply. SaveButton and Context are shared fixtures that ReportRuleTests also
 * uses, so changing them changes both classes.
 */
using QalDesktop.Core;

namespace QalDesktop.Tests;

/// <summary>
/// The report jobs as OverlayWindow.GenerateReport_Click and ReportReviewWindow.SetReport run them.
/// </summary>
public class ReportJobTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own generator.
    /// </summary>
    private readonly SimpleReportGenerator generator = new();

    /// <summary>
    /// The element's name "Salvar" and type "Button" feed step 2 of the standard view, and its
    /// automation ID and bounds (500,300, 120×32) are what the evidence view prints.
    /// </summary>
    internal static readonly SelectedElementInfo SaveButton = new(
        "Salvar", "Button", "SaveButton", "Button", "WPF", "Checkout", "Pane: Pedido", string.Empty,
        true, false, new ScreenRectangle(500, 300, 120, 32));

    /// <summary>
    /// Leaving selected null gives a context without an element, which the evidence view reports as
    /// "Selected element: No". The window title is what step 1 of the standard view opens.
    /// </summary>
    internal static CaptureContext Context(SelectedElementInfo? selected = null) =>
        new("Checkout", "Checkout — Pedido 42", "Windows 11", "1920×1080", new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero), selected);

    [Fact]
    public void StructureReport_StandardViewOfFunctionalBugNamesTheSelectedElement()
    {
        var report = generator.Generate("O botão salvar não funciona no checkout", Context(SaveButton), hasScreenshot: true);

        var standard = generator.FormatStandard(report);

        Assert.StartsWith("# O botão salvar não funciona no checkout", standard);
        Assert.Contains("Type: Functional bug", standard);
        Assert.Contains("Severity: Medium", standard);
        // With a selected element the view lists exactly three steps: open the window, interact
        // with the element, observe.
        Assert.Contains("1. Open Checkout — Pedido 42", standard);
        Assert.Contains("2. Interact with \"Salvar\" (Button)", standard);
        Assert.EndsWith("3. Observe the resulting behavior", standard);
        // Likely areas are expected only in the technical view, not the standard one.
        Assert.DoesNotContain("Likely investigation areas", standard);
    }

    [Fact]
    public void AiAssistant_TechnicalViewShowsTheLocalReviewAndItsAreas()
    {
        // Only a report returned by Apply carries the AI review section that the technical view
        // prints.
        var report = LocalTechnicalReview.Apply(generator.Generate("O botão salvar não funciona", Context(SaveButton), hasScreenshot: true));

        var technical = generator.FormatTechnical(report);

        Assert.Contains("AI Assistant review", technical);
        Assert.Contains("Engine: QAL Local Evidence Fusion 0.3 · on-device", technical);
        // The basis lists the element and the screenshot because this report was generated with
        // both.
        Assert.Contains("Evidence basis: Verbal report + Selected element + Clean screenshot + smart region", technical);
        Assert.Contains("- Click handler / navigation", technical);
        Assert.Contains("- Selected control event handler", technical);
        Assert.Contains("- Visual state around the captured interaction", technical);
        Assert.Contains("- Regression around the reported workflow", technical);
        // ReplaceLineEndings turns the expected "\n" into the platform newline the formatter
        // emits.
        Assert.Contains("Selected element\nName: Salvar".ReplaceLineEndings(), technical);
        Assert.Contains("Screenshot: Attached in clipboard", technical);
    }

    [Fact]
    public void EvidenceView_TellsWhetherAScreenshotAndAnElementWereCaptured()
    {
        var withEvidence = generator.FormatEvidence(generator.Generate("Erro ao salvar", Context(SaveButton), hasScreenshot: true));
        var withoutEvidence = generator.FormatEvidence(generator.Generate("Erro ao salvar", Context(), hasScreenshot: false));

        Assert.Contains("Screenshot: Captured cleanly", withEvidence);
        Assert.Contains("Selected element: Yes", withEvidence);
        Assert.Contains("Automation ID: SaveButton", withEvidence);
        Assert.Contains("Bounds: 500,300 · 120×32", withEvidence);
        Assert.Contains("Screenshot: Not captured", withoutEvidence);
        Assert.Contains("Selected element: No", withoutEvidence);
        Assert.DoesNotContain("Automation ID:", withoutEvidence);
    }
}
