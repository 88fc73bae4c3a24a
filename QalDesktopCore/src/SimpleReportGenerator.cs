/*
 * Turns a free-text problem description and its capture context into a structured bug report, then
 * renders that report as Markdown-style text. Generate normalizes the description and classifies
 * it with keyword regexes, mostly Portuguese with some English, to pick a type, severity, title,
 * expected result, steps and likely areas. The visual flag, computed once in Generate, is passed
 * into each helper and changes what each one returns. FormatStandard, FormatTechnical and
 * FormatEvidence each render a finished report at a different level of detail, and Format
 * delegates to FormatTechnical. No state is kept between calls.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace QalDesktop.Core;

/// <summary>
/// Optional AI review data attached to a report; FormatTechnical prints it only when the report
/// carries one, joining EvidenceBasis with " + " and writing one bullet per Focus entry.
/// </summary>
public sealed record AiAssistantReview(
    string Engine,
    string Mode,
    IReadOnlyList<string> EvidenceBasis,
    IReadOnlyList<string> Focus,
    string Note,
    string Limitation);

public sealed class SimpleReportGenerator
{
    /// <summary>
    /// Lowercase stems matched with Contains against invariant-lowercased text, so "sobrep" also
    /// catches "sobrepõe" and "sobreposto"; accented and unaccented spellings are both listed
    /// because the input keeps its accents.
    /// </summary>
    private static readonly string[] VisualTerms =
    [
        "visual", "layout", "sobrep", "invad", "rodapé", "rodape", "footer", "overlap",
        "alinh", "responsiv", "mobile", "preto", "branco", "claro", "escuro", "dark mode",
        "light mode", "fundo", "background", "borda", "fonte", "contraste",
        "ícone", "icone", "theme", "padding", "margin", "margem", "largura", "altura"
    ];

    /// <summary>
    /// Summary and Actual both receive the same normalized description; everything else is derived
    /// from it, from the visual flag, and from the context's selected element and window.
    /// </summary>
    public SimpleReport Generate(string description, CaptureContext context, bool hasScreenshot)
    {
        var normalized = Normalize(description);
        // The check runs after trimming and whitespace collapsing, so a description of only spaces
        // or newlines is rejected here too.
        if (normalized.Length == 0)
        {
            throw new ArgumentException("Descreva o problema antes de gerar o relatório.", nameof(description));
        }

        var visual = IsVisual(normalized);
        // Visual wins over improvement, so "adicionar um ícone" is typed "UI / Visual bug", not
        // "Improvement".
        var type = visual ? "UI / Visual bug" : IsImprovement(normalized) ? "Improvement" : "Functional bug";
        var severity = InferSeverity(normalized, visual);
        var title = BuildTitle(normalized, visual);
        var expected = BuildExpected(normalized, visual);
        // When an element was picked, the interaction and observation steps name it through
        // DescribeSelected; otherwise generic wording is used.
        var selected = context.SelectedElement;
        var interaction = selected is null
            ? "Perform the reported interaction"
            : $"Interact with {DescribeSelected(selected)}";
        var observe = selected is null
            ? "Observe the affected area"
            : $"Observe {DescribeSelected(selected)}";
        var steps = visual
            ? new[] { $"Open {DisplayTarget(context)}", observe, "Notice the reported visual/layout problem" }
            : new[] { $"Open {DisplayTarget(context)}", interaction, "Observe the resulting behavior" };

        return new SimpleReport(
            Title: title,
            Type: type,
            Severity: severity,
            Summary: normalized,
            Expected: expected,
            Actual: normalized,
            Steps: steps,
            LikelyAreas: LikelyAreas(normalized, visual),
            Context: context,
            HasScreenshot: hasScreenshot);
    }

    /// <summary>
    /// The default rendering is the fullest one.
    /// </summary>
    public string Format(SimpleReport report) => FormatTechnical(report);

    /// <summary>
    /// Leaves out the likely areas, AI review, selected element and environment that
    /// FormatTechnical adds.
    /// </summary>
    public string FormatStandard(SimpleReport report)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"# {report.Title}").AppendLine();
        builder.AppendLine($"Type: {report.Type}");
        builder.AppendLine($"Severity: {report.Severity}").AppendLine();
        Section(builder, "Summary", report.Summary);
        Section(builder, "Expected", report.Expected);
        Section(builder, "Actual", report.Actual);
        builder.AppendLine("Steps");
        for (var index = 0; index < report.Steps.Count; index++)
        {
            builder.AppendLine($"{index + 1}. {report.Steps[index]}");
        }

        // TrimEnd drops the trailing newline left by the last step line, or the blank line after
        // Actual when there are no steps.
        return builder.ToString().TrimEnd();
    }

    public string FormatTechnical(SimpleReport report)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"# {report.Title}").AppendLine();
        builder.AppendLine($"Type: {report.Type}");
        builder.AppendLine($"Severity: {report.Severity}").AppendLine();
        Section(builder, "Summary", report.Summary);
        Section(builder, "Expected", report.Expected);
        Section(builder, "Actual", report.Actual);
        builder.AppendLine("Steps");
        for (var index = 0; index < report.Steps.Count; index++)
        {
            builder.AppendLine($"{index + 1}. {report.Steps[index]}");
        }

        builder.AppendLine().AppendLine("Likely investigation areas");
        foreach (var area in report.LikelyAreas)
        {
            builder.AppendLine($"- {area}");
        }

        // The property pattern binds the review only when AiReview is non-null, so reports without
        // a review skip the whole section.
        if (report.AiReview is { } review)
        {
            builder.AppendLine().AppendLine("AI Assistant review");
            builder.AppendLine($"Engine: {review.Engine} · {review.Mode}");
            builder.AppendLine($"Evidence basis: {string.Join(" + ", review.EvidenceBasis)}");
            builder.AppendLine("Suggested technical focus");
            foreach (var focus in review.Focus)
            {
                builder.AppendLine($"- {focus}");
            }

            builder.AppendLine($"Review note: {review.Note}");
            builder.AppendLine($"Evidence limitation: {review.Limitation}");
        }

        // Writes nothing when no element was selected.
        AppendSelectedElement(builder, report.Context.SelectedElement);
        builder.AppendLine().AppendLine("Environment");
        builder.AppendLine($"Application: {report.Context.Application}");
        builder.AppendLine($"Window: {report.Context.WindowTitle}");
        builder.AppendLine($"Windows: {report.Context.WindowsVersion}");
        // The "O" format writes the timestamp in round-trip ISO 8601 form.
        builder.AppendLine($"Capture: {report.Context.Resolution} · {report.Context.Timestamp:O}");
        builder.AppendLine($"Screenshot: {(report.HasScreenshot ? "Attached in clipboard" : "Not captured")}");
        // Append, not AppendLine, so the output ends on this note without a trailing newline.
        builder.AppendLine().Append("_Suggested investigation areas are hypotheses only, not confirmed root cause._");
        return builder.ToString();
    }

    /// <summary>
    /// Summarizes what evidence exists rather than the problem itself; the safety lines are fixed
    /// text and do not depend on the report.
    /// </summary>
    public string FormatEvidence(SimpleReport report)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Technical Evidence").AppendLine();
        builder.AppendLine("Evidence summary");
        builder.AppendLine($"Screenshot: {(report.HasScreenshot ? "Captured cleanly" : "Not captured")}");
        builder.AppendLine($"Selected element: {(report.Context.SelectedElement is null ? "No" : "Yes")}");
        builder.AppendLine("Related application events: Not collected in Simple Mode").AppendLine();
        builder.AppendLine("Safety");
        builder.AppendLine("Evidence stays local until you copy or export it.");
        builder.AppendLine("Passwords, document contents and application logs are not collected.");
        builder.AppendLine("Evidence is used as a clue, not as confirmed root cause.");
        AppendSelectedElement(builder, report.Context.SelectedElement);
        builder.AppendLine().Append("_The clean capture is preserved separately from the marked evidence preview._");
        return builder.ToString();
    }

    /// <summary>
    /// Each section is heading, value, then a blank line, which separates it from the next section.
    /// </summary>
    private static void Section(StringBuilder builder, string heading, string value) =>
        builder.AppendLine(heading).AppendLine(value).AppendLine();

    private static void AppendSelectedElement(StringBuilder builder, SelectedElementInfo? selected)
    {
        if (selected is null)
        {
            return;
        }

        builder.AppendLine().AppendLine("Selected element");
        builder.AppendLine($"Name: {ValueOrNone(selected.Name)}");
        builder.AppendLine($"Control type: {ValueOrNone(selected.ControlType)}");
        builder.AppendLine($"Automation ID: {ValueOrNone(selected.AutomationId)}");
        builder.AppendLine($"Class: {ValueOrNone(selected.ClassName)}");
        builder.AppendLine($"Framework: {ValueOrNone(selected.Framework)}");
        builder.AppendLine($"Process: {ValueOrNone(selected.Process)}");
        builder.AppendLine($"Parent: {ValueOrNone(selected.Parent)}");
        builder.AppendLine($"Enabled: {selected.IsEnabled}");
        builder.AppendLine($"Offscreen: {selected.IsOffscreen}");
        // Bounds print as position then size, for example "10,20 · 300×40".
        builder.AppendLine($"Bounds: {selected.Bounds.X},{selected.Bounds.Y} · {selected.Bounds.Width}×{selected.Bounds.Height}");
        if (!string.IsNullOrWhiteSpace(selected.HelpText))
        {
            builder.AppendLine($"Help text: {selected.HelpText}");
        }
    }

    /// <summary>
    /// Trims, collapses every whitespace run to one space and uppercases the first character using
    /// pt-BR rules, so "  botão   não\nabre " becomes "Botão não abre"; an empty result is returned
    /// as is, leaving Generate to reject it.
    /// </summary>
    private static string Normalize(string text)
    {
        var collapsed = Regex.Replace(text.Trim(), @"\s+", " ");
        return collapsed.Length == 0
            ? collapsed
            : char.ToUpper(collapsed[0], System.Globalization.CultureInfo.GetCultureInfo("pt-BR")) + collapsed[1..];
    }

    private static bool IsVisual(string text)
    {
        // Lowercasing first lets the word-boundary regex and the Contains checks work without case
        // options.
        var lowered = text.ToLowerInvariant();
        // "ui", "ux", "cor", "cores" and "tema" count only as whole tokens, so "build", "ocorre",
        // "acordo" or "sistema" do not match, while "UI quebrada" or "a cor do botão" does. The
        // other visual terms are stems and match anywhere as substrings.
        return Regex.IsMatch(lowered, @"(^|[^a-z0-9])(ui|ux|cor|cores|tema)([^a-z0-9]|$)") || VisualTerms.Any(lowered.Contains);
    }

    /// <summary>
    /// Matches anywhere in the text and ignoring case, so "Feature" or "Sugestão" count.
    /// </summary>
    private static bool IsImprovement(string text) =>
        Regex.IsMatch(text, "melhoria|feature|adicionar|deveria ter|sugestão|sugestao", RegexOptions.IgnoreCase);

    /// <summary>
    /// Order matters: the High patterns are checked before the visual shortcut, so a visual report
    /// that mentions "crash" is still High, while any other visual report is Low.
    /// </summary>
    private static string InferSeverity(string text, bool visual)
    {
        if (Regex.IsMatch(text, "crash|perda de dados|dados perdidos|não consegue entrar|nao consegue entrar|bloqueia (todo )?o fluxo", RegexOptions.IgnoreCase))
        {
            return "High";
        }

        if (visual)
        {
            return "Low";
        }

        // Non-visual reports without these keywords fall to "Needs review"; "Erro ao entrar" gives
        // Medium.
        return Regex.IsMatch(text, "auth|login|entrar|pagamento|checkout|compra|não funciona|nao funciona|erro|falha|redireciona", RegexOptions.IgnoreCase)
            ? "Medium"
            : "Needs review";
    }

    /// <summary>
    /// The footer-overlap check does not consult the visual flag and runs first, so it overrides
    /// the theme title and the plain truncated text.
    /// </summary>
    private static string BuildTitle(string text, bool visual)
    {
        if (Regex.IsMatch(text, "rodap|rodapé|footer", RegexOptions.IgnoreCase)
            && Regex.IsMatch(text, "invad|sobrep|overlap|cobre", RegexOptions.IgnoreCase))
        {
            return Regex.IsMatch(text, "login|auth|entrar", RegexOptions.IgnoreCase)
                ? "Bottom navigation overlaps login page"
                : "Bottom navigation overlaps page content";
        }

        // Needs both a light and a dark term, as in "tela em modo claro quando devia ser escuro".
        if (visual && Regex.IsMatch(text, "claro|light mode", RegexOptions.IgnoreCase)
            && Regex.IsMatch(text, "escuro|dark mode", RegexOptions.IgnoreCase))
        {
            return "UI uses incorrect theme styling";
        }

        // Long descriptions are cut to 85 characters plus an ellipsis; a 100-character text yields
        // an 86-character title, while 88 characters or fewer pass through unchanged.
        return text.Length <= 88 ? text : text[..85] + "…";
    }

    /// <summary>
    /// As with the title, the overlap keywords are tested before the visual flag, so any footer or
    /// overlap mention gets the positioning expectation.
    /// </summary>
    private static string BuildExpected(string text, bool visual)
    {
        if (Regex.IsMatch(text, "sobrep|invad|rodapé|rodape|footer|overlap", RegexOptions.IgnoreCase))
        {
            return "The footer/navigation area should remain in its intended position and must not overlap the page content.";
        }

        if (visual)
        {
            return "The affected UI should match the intended visual design and active theme.";
        }

        return Regex.IsMatch(text, "auth|login|signin|sign-in|entrar", RegexOptions.IgnoreCase)
            ? "The action should open and complete the login/authentication flow."
            : "The interaction should complete the intended action successfully.";
    }

    /// <summary>
    /// Visual reports always get the same three styling areas; non-visual ones collect areas from
    /// keyword groups and fall back to a generic pair when none match.
    /// </summary>
    private static IReadOnlyList<string> LikelyAreas(string text, bool visual)
    {
        if (visual)
        {
            return ["CSS / visual styles", "Theme / color tokens", "Component styling / overrides"];
        }

        var areas = new List<string>();
        // "Botão de login não funciona" matches both groups, giving "Click handler / navigation",
        // "Authentication flow" and "Route / URL handling".
        if (Regex.IsMatch(text, "botão|botao|button|click|clique|link|redirect|redireciona|entrar", RegexOptions.IgnoreCase))
        {
            areas.Add("Click handler / navigation");
        }

        if (Regex.IsMatch(text, "auth|login|signin|sign-in|sessão|sessao|token|permiss", RegexOptions.IgnoreCase))
        {
            areas.AddRange(["Authentication flow", "Route / URL handling"]);
        }

        if (areas.Count == 0)
        {
            areas.AddRange(["Application behavior", "State / routing"]);
        }

        // At most four entries can be collected here, so Take(5) never trims them; Distinct
        // removes repeats.
        return areas.Distinct().Take(5).ToArray();
    }

    /// <summary>
    /// Falls back to the application name when the window title is empty or whitespace.
    /// </summary>
    private static string DisplayTarget(CaptureContext context) =>
        !string.IsNullOrWhiteSpace(context.WindowTitle) ? context.WindowTitle : context.Application;

    /// <summary>
    /// A selected Button named "Salvar" is described as "\"Salvar\" (Button)"; with a blank name it
    /// becomes "the selected Button". A name that is literally "(none)" takes the blank-name branch
    /// as well.
    /// </summary>
    private static string DescribeSelected(SelectedElementInfo selected)
    {
        var name = ValueOrNone(selected.Name);
        return name == "(none)" ? $"the selected {selected.ControlType}" : $"\"{name}\" ({selected.ControlType})";
    }

    /// <summary>
    /// Blank or whitespace-only values print as "(none)" so that no report line ends empty.
    /// </summary>
    private static string ValueOrNone(string value) =>
        string.IsNullOrWhiteSpace(value) ? "(none)" : value;
}
