/*
 * Shows one generated report in three switchable views (Standard, Technical, Evidence), lets the
 * user copy or save the current view, and sends the Technical text to the enabled connections from
 * settings. SetReport must run first: it stores the report and images and formats all three texts
 * once. After that, a tab click only changes mode and calls Render, which swaps the visible text,
 * panels and tab styling. Copy and Download read the cached text through CurrentText, so they
 * always match the selected tab. Send results appear as colored rows, and each action reports its
 * outcome in one status line.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;
using Microsoft.Win32;
using System.Windows;
using QalDesktop.Core;

namespace QalDesktop.App
{
    public partial class ReportReviewWindow : Window
    {
        private readonly SimpleReportGenerator generator = new();
        private SimpleReport? report;
        private BitmapSource? evidenceImage;
        private BitmapSource? smartCrop;
        private ReportMode mode = ReportMode.Standard;
        /// <summary>
        /// These are formatted once per SetReport, and switching tabs reuses them instead of
        /// regenerating.
        /// </summary>
        private string standardText = string.Empty;
        private string technicalText = string.Empty;
        private string evidenceText = string.Empty;
        /// <summary>
        /// Kept so Help can replace it and closing the window can close it.
        /// </summary>
        private SpotlightTutorial? tutorial;

        public ReportReviewWindow()
        {
            InitializeComponent();
            QalLocalization.Apply(this);
            // Closes any open tutorial together with the window so it does not stay on screen
            // after the report is gone.
            Closed += (_, _) => tutorial?.Close();
        }

        /// <summary>
        /// Replaces the whole review state. A null crop hides the Smart Crop section on the next
        /// Render.
        /// </summary>
        public void SetReport(SimpleReport value, BitmapSource evidence, BitmapSource? crop)
        {
            report = value;
            evidenceImage = evidence;
            smartCrop = crop;
            standardText = generator.FormatStandard(value);
            technicalText = generator.FormatTechnical(value);
            evidenceText = generator.FormatEvidence(value);
            Render();
        }

        public void PositionNextTo(Window source)
        {
            MonitorPlacement.PlaceAdjacent(this, source, 14);
        }

        private void Render()
        {
            // Before SetReport there is nothing to draw, so tab clicks at that point only record
            // the mode.
            if (report is null) return;
            ReportText.Text = CurrentText();
            EvidenceText.Text = evidenceText;
            EvidenceImage.Source = evidenceImage;
            SmartCropImage.Source = smartCrop;
            SmartCropSection.Visibility = smartCrop is null ? Visibility.Collapsed : Visibility.Visible;
            // Evidence mode swaps the plain text box for the evidence panel. The other two modes
            // share the text box and differ only in which cached string it shows.
            var isEvidence = mode == ReportMode.Evidence;
            ReportText.Visibility = isEvidence ? Visibility.Collapsed : Visibility.Visible;
            EvidenceView.Visibility = isEvidence ? Visibility.Visible : Visibility.Collapsed;
            SetActive(StandardTab, mode == ReportMode.Standard);
            SetActive(TechnicalTab, mode == ReportMode.Technical);
            SetActive(EvidenceTab, isEvidence);
        }

        /// <summary>
        /// Technical is the fallback arm, so any mode other than Standard or Evidence yields the
        /// technical text.
        /// </summary>
        private string CurrentText() => report is null
            ? string.Empty
            : mode switch { ReportMode.Standard => standardText, ReportMode.Evidence => evidenceText, _ => technicalText };

        /// <summary>
        /// Builds fresh brushes on each call. Render passes mutually exclusive mode checks, so
        /// exactly one tab gets the lighter active colors.
        /// </summary>
        private static void SetActive(System.Windows.Controls.Button button, bool active)
        {
            button.Background = active
                ? new Media.SolidColorBrush(Media.Color.FromRgb(43, 48, 64))
                : new Media.SolidColorBrush(Media.Color.FromRgb(23, 26, 32));
            button.BorderBrush = active
                ? new Media.SolidColorBrush(Media.Color.FromRgb(89, 100, 135))
                : new Media.SolidColorBrush(Media.Color.FromRgb(52, 58, 70));
            button.Foreground = active ? Media.Brushes.White : new Media.SolidColorBrush(Media.Color.FromRgb(174, 180, 189));
        }

        private void StandardTab_Click(object sender, System.Windows.RoutedEventArgs e) { mode = ReportMode.Standard; Render(); }
        private void TechnicalTab_Click(object sender, System.Windows.RoutedEventArgs e) { mode = ReportMode.Technical; Render(); }
        private void EvidenceTab_Click(object sender, System.Windows.RoutedEventArgs e) { mode = ReportMode.Evidence; Render(); }
        private void Copy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Copies whatever view is selected, including the evidence text in Evidence mode.
            // Images are not placed on the clipboard.
            Clipboard.SetText(CurrentText());
            SetReviewStatus(QalLocalization.T("✓ Current view copied.", "✓ Visualização atual copiada."), true);
        }

        /// <summary>
        /// Settings are reloaded on every send, so connection changes apply without reopening this
        /// window. A local AI review on the report adds one result that is always successful,
        /// alongside the routed ones.
        /// </summary>
        private async void SendSummary_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (report is null) return;
            var settings = new SettingsStore().Load();
            var activeConnections = settings.Connections.Where(item => item.Enabled).ToArray();
            var wantsLocalReview = report.AiReview is not null;
            // Earlier rows are cleared up front, so even the "nothing sent" branch leaves no stale
            // results.
            RouteResults.Children.Clear();
            if (activeConnections.Length == 0 && !wantsLocalReview)
            {
                SetReviewStatus(QalLocalization.T(
                    "Nothing sent — connect and select at least one app in Settings.",
                    "Nada enviado — conecte e selecione ao menos um app em Settings."), false);
                return;
            }

            // The button stays disabled across the await to block a second concurrent send. The
            // finally block restores it whatever the outcome.
            SendSummaryButton.IsEnabled = false;
            SendSummaryButton.Content = QalLocalization.T("Sending…", "Enviando…");
            SetReviewStatus(QalLocalization.T(
                "Sending the complete Technical report to connected destinations…",
                "Enviando o relatório Technical completo aos destinos conectados…"), true);
            try
            {
                var results = new List<QalRouteResult>();
                if (wantsLocalReview)
                    results.Add(new QalRouteResult("AI Assistant", true, QalLocalization.T("AI Assistant — Local technical review applied ✓", "AI Assistant — Revisão técnica local aplicada ✓"), null));
                if (activeConnections.Length > 0)
                {
                    var client = new QalCloudClient(settings.InstallId);
                    // The full technical text is sent, regardless of which tab is showing.
                    results.AddRange(await client.RouteReportAsync(report, technicalText, activeConnections));
                }
                RenderRouteResults(results);

                // Example: a local review plus three connections, two of which succeed, gives
                // reviewed 1 and externalOk 2, so failed is 4 - 2 - 1 = 1. The status reads
                // "Complete — 2 sent · 1 reviewed · 1 failed." without the check mark, but in the
                // success color because something succeeded.
                var reviewed = results.Count(item => item.Ok && item.Provider == "AI Assistant");
                var externalOk = results.Count(item => item.Ok && item.Provider != "AI Assistant");
                var failed = results.Count - externalOk - reviewed;
                var bits = new List<string>();
                if (externalOk > 0) bits.Add(QalLocalization.T($"{externalOk} sent", $"{externalOk} enviado(s)"));
                if (reviewed > 0) bits.Add(QalLocalization.T($"{reviewed} reviewed", $"{reviewed} revisado(s)"));
                if (failed > 0) bits.Add(QalLocalization.T($"{failed} failed", $"{failed} falhou(aram)"));
                SetReviewStatus((failed == 0 ? "✓ " : string.Empty) + QalLocalization.T("Complete — ", "Concluído — ") + string.Join(" · ", bits) + ".", externalOk + reviewed > 0);
            }
            catch (Exception ex)
            {
                // If routing throws, no result rows are drawn and only the exception message is
                // shown.
                SetReviewStatus(QalLocalization.T("Send failed — " + ex.Message, "Falha ao enviar — " + ex.Message), false);
            }
            finally
            {
                SendSummaryButton.IsEnabled = true;
                SendSummaryButton.Content = QalLocalization.T("Send summary", "Enviar summary");
            }
        }

        /// <summary>
        /// Appends one bordered row per result in the given order. It does not clear the panel, so
        /// the caller clears RouteResults first.
        /// </summary>
        private void RenderRouteResults(IReadOnlyList<QalRouteResult> results)
        {
            foreach (var result in results)
            {
                var row = new TextBlock
                {
                    Foreground = new Media.SolidColorBrush(result.Ok ? Media.Color.FromRgb(143, 240, 167) : Media.Color.FromRgb(255, 145, 145)),
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                };
                row.Inlines.Add(new Run(result.Message));
                // A link is added only for successful results whose Url parses as an absolute URI.
                // A null or relative Url leaves just the message.
                if (result.Ok && Uri.TryCreate(result.Url, UriKind.Absolute, out var issueUri))
                {
                    row.Inlines.Add(new Run("  "));
                    var link = new Hyperlink(new Run(QalLocalization.T("Open issue", "Abrir issue"))) { NavigateUri = issueUri };
                    link.Foreground = new Media.SolidColorBrush(Media.Color.FromRgb(135, 179, 255));
                    // The Click handler opens the address through the shell, using the system's
                    // default handler for that URI.
                    link.Click += (_, _) => Process.Start(new ProcessStartInfo(issueUri.AbsoluteUri) { UseShellExecute = true });
                    row.Inlines.Add(link);
                }
                var border = new System.Windows.Controls.Border
                {
                    Background = new Media.SolidColorBrush(Media.Color.FromRgb(21, 25, 34)),
                    BorderBrush = new Media.SolidColorBrush(Media.Color.FromRgb(48, 54, 66)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(7),
                    Padding = new Thickness(9, 6, 9, 6),
                    Margin = new Thickness(0, 3, 0, 0),
                    Child = row
                };
                RouteResults.Children.Add(border);
            }
        }

        /// <summary>
        /// Shared by copy, send and save. A success flag picks green, otherwise red.
        /// </summary>
        private void SetReviewStatus(string message, bool success)
        {
            ReviewStatus.Text = message;
            ReviewStatus.Foreground = new Media.SolidColorBrush(success ? Media.Color.FromRgb(143, 240, 167) : Media.Color.FromRgb(255, 145, 145));
        }

        /// <summary>
        /// Evidence mode offers only HTML, where its images can be embedded. The text modes offer
        /// Markdown first, with HTML as an alternative.
        /// </summary>
        private void Download_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (report is null) return;
            var isEvidence = mode == ReportMode.Evidence;
            var modeName = mode.ToString().ToLowerInvariant();
            // The suggested name combines the sanitized title and the mode. For example, the title
            // "Login: crash" in Technical mode gives QAL_Login_ crash_technical.md.
            var dialog = new SaveFileDialog
            {
                Title = QalLocalization.T("Save QAL report", "Salvar relatório QAL"),
                Filter = isEvidence ? "Evidence HTML (*.html)|*.html" : QalLocalization.T("Markdown (*.md)|*.md|HTML report (*.html)|*.html", "Markdown (*.md)|*.md|Relatório HTML (*.html)|*.html"),
                FileName = $"QAL_{SanitizeFileName(report.Title)}_{modeName}.{(isEvidence ? "html" : "md")}"
            };
            if (dialog.ShowDialog(this) != true) return;
            // The format follows the extension the user finally chose, not the filter. Only .md
            // (in any case) gets raw text, and any other extension gets the HTML page with
            // embedded images.
            var content = Path.GetExtension(dialog.FileName).Equals(".md", StringComparison.OrdinalIgnoreCase)
                ? CurrentText()
                : BuildHtml(CurrentText(), evidenceImage, smartCrop);
            File.WriteAllText(dialog.FileName, content, Encoding.UTF8);
            SetReviewStatus(QalLocalization.T("✓ Report saved.", "✓ Relatório salvo."), true);
        }

        /// <summary>
        /// A $$ raw string keeps single braces in the CSS literal, so only double-braced
        /// expressions are interpolated. The report text is HTML-encoded inside a pre block so its
        /// line breaks survive.
        /// </summary>
        private static string BuildHtml(string text, BitmapSource? evidence, BitmapSource? crop) =>
            $$"""
            <!doctype html><html><head><meta charset="utf-8"><title>QAL Report</title>
            <style>body{font-family:Segoe UI,Arial;background:#0b0d11;color:#eef1f5;margin:0;padding:32px}main{max-width:980px;margin:auto}pre{white-space:pre-wrap;background:#15181e;border:1px solid #353b46;border-radius:14px;padding:18px;line-height:1.5}img{max-width:100%;border-radius:12px;background:white}h2{margin-top:24px}</style></head>
            <body><main><pre>{{System.Net.WebUtility.HtmlEncode(text)}}</pre>{{ImageHtml(evidence, "Evidence")}}{{ImageHtml(crop, "Smart region")}}</main></body></html>
            """;

        /// <summary>
        /// Encodes the image as PNG and inlines it as a base64 data URI, so the saved HTML is a
        /// single self-contained file. A null image contributes nothing.
        /// </summary>
        internal static string ImageHtml(BitmapSource? image, string heading)
        {
            if (image is null) return string.Empty;
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return $"""<section><h2>{heading}</h2><img src="data:image/png;base64,{Convert.ToBase64String(stream.ToArray())}"></section>""";
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with an underscore, trims, then
        /// cuts the result to 60 characters. Shorter results pass through unchanged.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sanitized = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return sanitized.Length <= 60 ? sanitized : sanitized[..60];
        }

        private void ReviewHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, hence the state check.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove();
        }

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
        private void Help_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Closes any running tutorial first, so repeated Help clicks never stack two of them.
            tutorial?.Close();
            // Each step pairs a control with an English and a Portuguese title and description, in
            // the order listed.
            tutorial = new SpotlightTutorial(ReviewRoot,
            [
                new(ReviewCloseButton, "Close report", "Fechar relatório", "Close only the Review panel. The report remains in the main QAL panel.", "Fecha apenas o Review. O relatório permanece no painel principal do QAL."),
                new(StandardTab, "Standard report", "Relatório Standard", "The shorter version for quick reading and sharing.", "A versão curta para leitura e compartilhamento rápidos."),
                new(TechnicalTab, "Technical report", "Relatório Technical", "The complete QA report with context, evidence and investigation hypotheses.", "O relatório de QA completo com contexto, evidência e hipóteses de investigação."),
                new(EvidenceTab, "Technical Evidence", "Technical Evidence", "Shows the screenshot and selected-object evidence linked to this report.", "Mostra a captura e a evidência do objeto selecionado vinculadas ao relatório."),
                new(ReportText, "Review before sending", "Revise antes de enviar", "Read the report before routing it. QAL avoids inventing missing details.", "Leia o relatório antes de rotear. O QAL evita inventar detalhes ausentes."),
                new(DownloadButton, "Download", "Download", "Downloads the currently selected report format.", "Baixa o formato de relatório atualmente selecionado."),
                new(CopyButton, "Copy", "Copiar", "Copies the text from the current report tab.", "Copia o texto da aba atual do relatório."),
                new(SendSummaryButton, "Send summary", "Enviar summary", "Sends the complete Technical report to each connected destination. Every result appears below.", "Envia o Technical completo para cada destino conectado. Cada resultado aparece abaixo.")
            ]);
        }

        /// <summary>
        /// Download also lowercases the member name into the saved file name, so renaming a member
        /// changes that name.
        /// </summary>
        private enum ReportMode
        {
            Standard,
            Technical,
            Evidence
        }
    }
}
