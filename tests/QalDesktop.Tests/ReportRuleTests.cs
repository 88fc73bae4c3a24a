/*
 * Checks the rules Generate applies to the description text. These cover rejecting blank input,
 * choosing type and severity, matching visual terms as whole words, rewriting and shortening
 * titles, and LocalTechnicalReview.Apply returning a new report. The Generate helper always uses a
 * context without an element or a screenshot, so only the description decides each result.
 */
using QalDesktop.Core;

namespace QalDesktop.Tests;

public class ReportRuleTests
{
    private readonly SimpleReportGenerator generator = new();

    private SimpleReport Generate(string description) => generator.Generate(description, ReportJobTests.Context(), hasScreenshot: false);

    [Fact]
    public void WhitespaceOnlyDescription_IsRejected()
    {
        // Spaces, a newline and a tab together still count as blank.
        Assert.Throws<ArgumentException>(() => Generate(" \n\t "));
    }

    [Fact]
    public void Severity_CrashStaysHighEvenWhenVisual()
    {
        var crash = Generate("O layout quebra e o app dá crash");
        var visualOnly = Generate("O layout quebra no mobile");

        // A crash term raises severity to High while a visual term still sets the type; without it
        // the visual report is Low.
        Assert.Equal(("UI / Visual bug", "High"), (crash.Type, crash.Severity));
        Assert.Equal(("UI / Visual bug", "Low"), (visualOnly.Type, visualOnly.Severity));
    }

    [Fact]
    public void Visual_CorCoresAndTemaCountOnlyAsWholeWords()
    {
        (string Description, string Type, string Severity)[] nonVisual =
        [
            ("Ocorre erro no checkout", "Functional bug", "Medium"),
            ("Preciso corrigir o erro ao clicar em salvar", "Functional bug", "Medium"),
            ("De acordo com a regra o total está errado", "Functional bug", "Needs review"),
            ("O sistema trava ao salvar", "Functional bug", "Needs review")
        ];
        // Each description hides "cor" or "tema" inside a longer word ("Ocorre", "corrigir",
        // "acordo", "sistema"), so a substring match would misclassify them as visual.
        foreach (var (description, type, severity) in nonVisual)
        {
            var report = Generate(description);
            // Keeping the description in the tuple makes a failure show which case broke.
            Assert.Equal((description, type, severity), (description, report.Type, report.Severity));
            Assert.DoesNotContain("CSS / visual styles", report.LikelyAreas);
        }

        Assert.Equal("UI / Visual bug", Generate("A cor do botão está errada").Type);
        Assert.Equal("UI / Visual bug", Generate("O tema escuro mostra texto preto").Type);
    }

    [Fact]
    public void Title_FooterOverlapNamesLoginOrPageContent()
    {
        // A footer term plus an overlap term gives the fixed title, and "login" chooses the login
        // wording over page content.
        Assert.Equal("Bottom navigation overlaps login page", Generate("O rodapé sobrepõe o botão de login").Title);
        Assert.Equal("Bottom navigation overlaps page content", Generate("O footer cobre o conteúdo").Title);
        // A footer term without an overlap term keeps the description as the title.
        Assert.Equal("O rodapé está cinza", Generate("O rodapé está cinza").Title);
    }

    [Fact]
    public void Title_LongerThan88CharactersIsCutTo85PlusEllipsis()
    {
        // Here exact is 88 characters and stays whole; longer is 100 and becomes its first 85 plus
        // "…".
        var exact = "X" + new string('x', 87);
        var longer = "X" + new string('x', 99);

        Assert.Equal(exact, Generate(exact).Title);
        Assert.Equal(longer[..85] + "…", Generate(longer).Title);
    }

    [Fact]
    public void Review_CapsAreasAtSixAndLeavesTheInputReportUnchanged()
    {
        string[] fiveAreas = ["A", "B", "C", "D", "E"];
        // The with expression copies the report with five areas, leaving room for exactly one
        // added by the review.
        var input = generator.Generate("Erro ao salvar", ReportJobTests.Context(ReportJobTests.SaveButton), hasScreenshot: true) with { LikelyAreas = fiveAreas };

        var reviewed = LocalTechnicalReview.Apply(input);

        // The selected element makes Apply append its handler area as the sixth.
        Assert.Equal(["A", "B", "C", "D", "E", "Selected control event handler"], reviewed.LikelyAreas);
        Assert.Equal(reviewed.LikelyAreas, reviewed.AiReview!.Focus);
        // The same array and a null review show that Apply left the input record untouched.
        Assert.Same(fiveAreas, input.LikelyAreas);
        Assert.Null(input.AiReview);
    }
}
