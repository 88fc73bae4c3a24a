/*
 * Drives a floating WPF panel where the user captures the screen or a region, picks a UI element,
 * types or dictates a description, and then builds a report shown in a side review window. Capture
 * state flows from cleanScreenshot through RefreshEvidencePreview into screenshot and smartCrop,
 * which report generation and the review window then use. A 300 ms timer samples the foreground
 * window, and each capture or report reads the latest sample. The review and settings windows are
 * created on demand, dropped from their fields when closed, kept next to the panel as it moves,
 * and hidden and restored around collapse and minimize.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QalDesktop.Core;

namespace QalDesktop.App;

public partial class OverlayWindow
{
    private readonly SimpleReportGenerator reportGenerator = new();
    private readonly ForegroundWindowTracker foregroundTracker = new();
    private readonly SettingsStore settingsStore = new();
    /// <summary>
    /// Stopped while an element is being picked and restarted afterwards; otherwise it ticks for
    /// the panel's whole lifetime.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer foregroundTimer;

    /// <summary>
    /// The unmarked capture. screenshot is derived from it and carries the element mark when an
    /// element is selected; otherwise it is the same bitmap.
    /// </summary>
    private BitmapSource? cleanScreenshot;
    private BitmapSource? screenshot;
    private BitmapSource? smartCrop;
    /// <summary>
    /// Screen rectangle the capture came from. RefreshEvidencePreview needs it together with the
    /// element bounds to mark and crop.
    /// </summary>
    private Int32Rect? screenshotBounds;
    private SelectedElementInfo? selectedElement;
    private SimpleReport? currentReport;
    private ReportReviewWindow? reviewWindow;
    private QalSettings settings;
    private VoiceRecorder? voiceRecorder;
    /// <summary>
    /// Chooses which half of SpeechButton_Click runs: start recording when false, stop and
    /// transcribe when true.
    /// </summary>
    private bool recordingVoice;
    private SettingsWindow? settingsWindow;
    private SpotlightTutorial? tutorial;
    private bool collapsed;
    /// <summary>
    /// Visibility of the side windows just before a collapse or minimize, so only those windows
    /// come back afterwards.
    /// </summary>
    private bool reviewWasVisible;
    private bool settingsWasVisible;
    /// <summary>
    /// Size to restore on expand. It is recaptured on every collapse, so a size the user changed is
    /// kept.
    /// </summary>
    private double expandedWidth;
    private double expandedHeight;

    public OverlayWindow()
    {
        InitializeComponent();

        // Settings must be loaded before localization and the connections summary, since both read
        // them.
        settings = settingsStore.Load();
        QalLocalization.CurrentLanguage = settings.UiLanguage;
        QalLocalization.Apply(this);
        UpdateConnectionsSummary();
        expandedWidth = Width;
        expandedHeight = Height;

        // Places the panel 24 px inside the bottom-right corner of the work area. Math.Max stops a
        // tall panel from going above the top margin: with a work area from 0 to 1040 and Height
        // 700, Top = max(24, 316) = 316.
        Left = SystemParameters.WorkArea.Right - Width - 24;
        Top = Math.Max(SystemParameters.WorkArea.Top + 24, SystemParameters.WorkArea.Bottom - Height - 24);

        // The tracker is only sampled here. Later reads of Current return the sample taken up to
        // 300 ms earlier.
        foregroundTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        foregroundTimer.Tick += (_, _) => foregroundTracker.Sample();
        foregroundTimer.Start();

        // Keeps any visible side window attached to the panel whenever it moves or resizes.
        LocationChanged += (_, _) => PositionAuxiliaryWindows();
        SizeChanged += (_, _) => PositionAuxiliaryWindows();
        StateChanged += OverlayWindow_StateChanged;
        // Closes the tutorial and releases any recorder when the panel closes.
        Closed += (_, _) =>
        {
            tutorial?.Close();
            voiceRecorder?.Dispose();
        };
    }

    /// <summary>
    /// A null region makes CaptureAsync capture the whole virtual screen.
    /// </summary>
    private async void CaptureScreen_Click(object sender, RoutedEventArgs e) =>
        await CaptureAsync(null);

    private async void SelectElement_Click(object sender, RoutedEventArgs e)
    {
        // The timer stays stopped for the whole pick; the finally block restarts it.
        foregroundTimer.Stop();
        Hide();
        // Gives the hidden panel time to leave the screen before picking starts.
        await Task.Delay(120);
        try
        {
            using var picker = new AutomationElementPicker(Dispatcher);
            var element = await picker.PickAsync();
            // A null element means the user canceled the pick. Any previous selection is then
            // kept.
            if (element is not null)
            {
                selectedElement = element;
                SelectedElementTitle.Text = $"✓ {DisplayElementName(element)}";
                SelectedElementTitle.Foreground = System.Windows.Media.Brushes.White;
                SelectedElementDetails.Text = $"{element.ControlType} · {element.Process} · {element.Bounds.Width}×{element.Bounds.Height}";
                // Re-marks an existing capture with the new element, so the capture and the
                // selection can happen in either order.
                RefreshEvidencePreview();
                StatusText.Text = cleanScreenshot is null
                    ? QalLocalization.T("✓ Object selected. Now capture the screen.", "✓ Objeto selecionado. Agora capture a tela.")
                    : QalLocalization.T("✓ Object selected and marked in evidence · smart crop created.", "✓ Objeto selecionado e marcado na evidência · smart crop criado.");
            }
            else
            {
                StatusText.Text = QalLocalization.T("Selection canceled.", "Seleção cancelada.");
            }
        }
        catch (InvalidOperationException exception)
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the panel never stays hidden.
            Show();
            Activate();
            foregroundTimer.Start();
        }
    }

    private async void CaptureRegion_Click(object sender, RoutedEventArgs e)
    {
        // Read before the panel hides, so the status names the application sampled just before the
        // click.
        var context = foregroundTracker.Current;
        Hide();
        await Task.Delay(120);

        var selector = new RegionSelectorWindow();
        // On cancel, or on a selection 1 px wide or tall or smaller, nothing is captured and the
        // previous capture stays.
        if (selector.ShowDialog() == true &&
            selector.Selection is { Width: > 1, Height: > 1 } region)
        {
            // A second pause lets the selector overlay disappear so it is not in the captured
            // image.
            await Task.Delay(120);
            cleanScreenshot = ScreenCapture.Capture(region);
            screenshotBounds = region;
            UpdateCapturePreview(context);
        }
        // Shown again whether or not a region was captured.
        Show();
        Activate();
    }

    /// <summary>
    /// Hides the panel, waits 150 ms, captures the region or the full virtual screen, then shows
    /// the panel and refreshes the preview.
    /// </summary>
    private async Task CaptureAsync(Int32Rect? region)
    {
        var context = foregroundTracker.Current;
        Hide();
        await Task.Delay(150);
        var bounds = region ?? ScreenCapture.VirtualScreenBounds;
        cleanScreenshot = ScreenCapture.Capture(bounds);
        // Stored with the image so a later element selection can be placed on it.
        screenshotBounds = bounds;
        Show();
        Activate();
        UpdateCapturePreview(context);
    }

    private void UpdateCapturePreview(ForegroundWindowInfo context)
    {
        RefreshEvidencePreview();
        // Adds the smart-crop note only when RefreshEvidencePreview produced one, which needs a
        // selected element.
        var smartCropReady = smartCrop is null ? string.Empty : QalLocalization.T(" · automatic smart crop", " · smart crop automático");
        // Gives a status such as "✓ Clean capture ready · 1920×1080 · App · automatic smart crop".
        // The sizes are those of the clean image.
        StatusText.Text = $"{QalLocalization.T("✓ Clean capture ready", "✓ Captura limpa pronta")} · {cleanScreenshot?.PixelWidth}×{cleanScreenshot?.PixelHeight} · {context.Application}{smartCropReady}";
    }

    private void RefreshEvidencePreview()
    {
        // Resets both derived images first, so a mark or crop from an earlier capture or element
        // never survives.
        screenshot = cleanScreenshot;
        smartCrop = null;
        // Marking and cropping need all three: a capture, its bounds and a selected element.
        if (cleanScreenshot is not null && screenshotBounds is Int32Rect bounds && selectedElement is not null)
        {
            screenshot = EvidenceComposer.MarkSelectedElement(cleanScreenshot, bounds, selectedElement.Bounds);
            // The crop is cut from the marked screenshot, not the clean one.
            smartCrop = EvidenceComposer.CreateSmartCrop(screenshot, bounds, selectedElement.Bounds);
        }

        ScreenshotPreview.Source = screenshot;
        // The placeholder shows only while there is no image to preview.
        CapturePlaceholder.Visibility = screenshot is null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void GenerateReport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var context = foregroundTracker.Current;
            // Records the marked screenshot's size, or "No screenshot", together with the last
            // sampled window and the selected element if there is one.
            var captureContext = new CaptureContext(
                context.Application,
                context.Title,
                Environment.OSVersion.VersionString,
                screenshot is null ? "No screenshot" : $"{screenshot.PixelWidth}×{screenshot.PixelHeight}",
                DateTimeOffset.Now,
                selectedElement);

            // The third argument tells the generator whether any image evidence exists. A missing
            // screenshot does not stop generation.
            currentReport = reportGenerator.Generate(DescriptionBox.Text, captureContext, screenshot is not null);
            if (AiAssistantBox.IsChecked == true)
            {
                // With the AI Assistant box checked, the local review result replaces the
                // generated report.
                currentReport = LocalTechnicalReview.Apply(currentReport);
            }
            ShowReviewWindow(currentReport);
            StatusText.Text = AiAssistantBox.IsChecked == true
                ? QalLocalization.T("✓ Report structured · AI Assistant review applied. Review it in the side panel.", "✓ Relatório estruturado · revisão do AI Assistant aplicada. Revise no painel ao lado.")
                : QalLocalization.T("✓ Report structured. Review it in the side panel.", "✓ Relatório estruturado. Revise no painel ao lado.");
        }
        catch (ArgumentException exception)
        {
            StatusText.Text = QalLocalization.T("Describe the issue before generating the report.", exception.Message);
            DescriptionBox.Focus();
        }
    }

    /// <summary>
    /// Reuses the open review window or creates one owned by the panel. The Closed handler clears
    /// the field, so the next call builds a fresh window.
    /// </summary>
    private void ShowReviewWindow(SimpleReport report)
    {
        if (reviewWindow is null)
        {
            reviewWindow = new ReportReviewWindow { Owner = this };
            reviewWindow.Closed += (_, _) => reviewWindow = null;
        }

        // Sets the report and images on every call, so a regenerated report replaces the one
        // already shown.
        reviewWindow.SetReport(report, screenshot, smartCrop);
        reviewWindow.PositionNextTo(this);
        if (!reviewWindow.IsVisible)
        {
            reviewWindow.Show();
        }
        reviewWindow.Activate();
    }

    /// <summary>
    /// Moves the review window only when it is visible.
    /// </summary>
    private void PositionReviewWindow()
    {
        if (reviewWindow?.IsVisible == true)
        {
            reviewWindow.PositionNextTo(this);
        }
    }

    /// <summary>
    /// Keeps both side windows beside the panel after a move, resize or drag.
    /// </summary>
    private void PositionAuxiliaryWindows()
    {
        PositionReviewWindow();
        if (settingsWindow?.IsVisible == true)
        {
            settingsWindow.PositionNextTo(this);
        }
    }

    private async void SpeechButton_Click(object sender, RoutedEventArgs e)
    {
        // Second click: stop, transcribe and append. The code after this block handles the first
        // click.
        if (recordingVoice)
        {
            try
            {
                recordingVoice = false;
                // The button is disabled during transcription so a click cannot start a recording
                // mid-way. The finally block turns it back on.
                SpeechButton.IsEnabled = false;
                SpeechButton.Content = QalLocalization.T("Transcribing…", "Transcrevendo…");
                SpeechStatus.Text = QalLocalization.T("Processing the recording locally…", "Processando a gravação localmente…");
                // The recorder exists here because recordingVoice only becomes true after Start
                // succeeds.
                var recordingPath = await voiceRecorder!.StopAndSaveAsync();

                string transcript;
                try
                {
                    transcript = await TranscribeRecordingAsync(recordingPath);
                }
                catch (Exception recordingException)
                {
                    SpeechStatus.Text = QalLocalization.T("✓ Voice recorded · transcription unavailable · recording kept", "✓ Voz gravada · transcrição indisponível · gravação preservada");
                    SpeechStatus.ToolTip = QalLocalization.T($"Saved WAV: {recordingPath}\n{recordingException.Message}", $"WAV salvo: {recordingPath}\n{recordingException.Message}");
                    return;
                }

                // An empty transcript also keeps the recording and leaves the description
                // unchanged.
                if (string.IsNullOrWhiteSpace(transcript))
                {
                    SpeechStatus.Text = QalLocalization.T("✓ Voice recorded · speech was not recognized · recording kept", "✓ Voz gravada · fala não reconhecida · gravação preservada");
                    SpeechStatus.ToolTip = QalLocalization.T($"Saved WAV: {recordingPath}", $"WAV salvo: {recordingPath}");
                    return;
                }

                // Adds a space only when the box already has text, so appending to an empty box
                // leaves no leading space.
                var separator = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? string.Empty : " ";
                DescriptionBox.Text += separator + transcript;
                DescriptionBox.CaretIndex = DescriptionBox.Text.Length;
                // The recording is deleted only after a non-empty transcript has been appended and
                // KeepVoiceRecordings is off.
                if (!settings.KeepVoiceRecordings)
                {
                    File.Delete(recordingPath);
                }
                SpeechStatus.Text = settings.KeepVoiceRecordings
                    ? QalLocalization.T("✓ Voice transcribed · recording saved", "✓ Voz transcrita · gravação salva")
                    : QalLocalization.T("✓ Voice transcribed · temporary audio removed", "✓ Voz transcrita · áudio temporário removido");
                SpeechStatus.ToolTip = settings.KeepVoiceRecordings
                    ? QalLocalization.T($"Saved WAV: {recordingPath}", $"WAV salvo: {recordingPath}")
                    : null;
            }
            catch (Exception exception)
            {
                SpeechStatus.Text = QalLocalization.T("Voice recording could not be completed: ", "Não foi possível finalizar a voz: ") + exception.Message;
            }
            finally
            {
                SpeechButton.IsEnabled = true;
                SpeechButton.Content = QalLocalization.T("Record voice", "Gravar voz");
            }
            return;
        }

        try
        {
            // Disposes any earlier recorder before creating a new one.
            voiceRecorder?.Dispose();
            voiceRecorder = new VoiceRecorder();
            voiceRecorder.Start();
            recordingVoice = true;
            SpeechStatus.ToolTip = null;
            SpeechButton.Content = QalLocalization.T("■ Stop", "■ Parar");
            SpeechStatus.Text = QalLocalization.T("● Recording… click Stop to transcribe.", "● Gravando… clique em Parar para transcrever.");
        }
        catch (Exception exception)
        {
            // The flag is reset so the next click tries to start again instead of stopping.
            recordingVoice = false;
            voiceRecorder?.Dispose();
            SpeechStatus.Text = QalLocalization.T("Voice unavailable: ", "Voz indisponível: ") + exception.Message + QalLocalization.T(" You can still type the description.", " Você ainda pode digitar a descrição.");
        }
    }

    /// <summary>
    /// Runs the blocking recognizer on a thread-pool thread so the UI stays responsive while it
    /// waits.
    /// </summary>
    private Task<string> TranscribeRecordingAsync(string path) =>
        Task.Run(() =>
        {
            // Uses the recognizer whose culture name matches SpeechLanguage, ignoring case.
            // Otherwise it falls back to the first installed recognizer, and throws if none is
            // installed.
            var recognizerInfo = System.Speech.Recognition.SpeechRecognitionEngine.InstalledRecognizers()
                                  .FirstOrDefault(item => item.Culture.Name.Equals(settings.SpeechLanguage, StringComparison.OrdinalIgnoreCase))
                                  ?? System.Speech.Recognition.SpeechRecognitionEngine.InstalledRecognizers().FirstOrDefault()
                                  ?? throw new InvalidOperationException(QalLocalization.T("No Windows speech recognizer is installed.", "Nenhum reconhecedor de voz do Windows está instalado."));

            using var engine = new System.Speech.Recognition.SpeechRecognitionEngine(recognizerInfo);
            engine.LoadGrammar(new System.Speech.Recognition.DictationGrammar());
            // Reads the saved WAV file instead of a live microphone.
            engine.SetInputToWaveFile(path);

            var phrases = new List<string>();
            // Recognize returns null at the end of the file, which ends the loop.
            while (engine.Recognize() is { } result)
            {
                // Drops results below 0.3 confidence. With confidences 0.9, 0.2 and 0.5, two
                // phrases remain and are joined with single spaces.
                if (result.Confidence >= 0.3 && !string.IsNullOrWhiteSpace(result.Text))
                    phrases.Add(result.Text);
            }

            return string.Join(" ", phrases);
        });

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        if (settingsWindow is null)
        {
            // Created once and reused. SettingsSaved replaces the panel's settings, switches the
            // UI language and reapplies it to every open window of the application.
            settingsWindow = new SettingsWindow(settingsStore, settings) { Owner = this };
            settingsWindow.SettingsSaved += (_, updated) =>
            {
                settings = updated;
                QalLocalization.CurrentLanguage = settings.UiLanguage;
                foreach (Window window in Application.Current.Windows)
                {
                    QalLocalization.Apply(window);
                }
                UpdateConnectionsSummary();
            };
            // Clears the field so the next click builds a new settings window.
            settingsWindow.Closed += (_, _) => settingsWindow = null;
        }

        settingsWindow.PositionNextTo(this);
        if (!settingsWindow.IsVisible)
        {
            settingsWindow.Show();
        }
        settingsWindow.Activate();
    }

    /// <summary>
    /// Lists up to two enabled connection kinds and counts the rest. With A, B, C and D enabled,
    /// the label reads "A · B +2 · Configure".
    /// </summary>
    private void UpdateConnectionsSummary()
    {
        var enabled = settings.Connections.Where(item => item.Enabled).Select(item => item.Kind).ToList();
        var visible = string.Join(" · ", enabled.Take(2));
        var suffix = enabled.Count > 2 ? $" +{enabled.Count - 2}" : string.Empty;
        ConnectionsButton.Content = enabled.Count == 0
            ? QalLocalization.T("Connected apps: none · Configure", "Apps conectados: nenhum · Configurar")
            : $"{QalLocalization.T("Connected apps", "Apps conectados")}: {visible}{suffix} · {QalLocalization.T("Configure", "Configurar")}";
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes any running tutorial so only one overlay exists at a time.
        tutorial?.Close();
        // Six steps on OverlayRoot, each with a target control and English and Portuguese title
        // and text.
        tutorial = new SpotlightTutorial(
            OverlayRoot,
            new[]
            {
                new SpotlightStep(DescriptionBox, "Describe the bug", "Descreva o problema", "Speak or type what happened. QAL structures the report from your own words.", "Fale ou digite o que aconteceu. O QAL estrutura o relatório usando suas palavras."),
                new SpotlightStep(SpeechButton, "Speak", "Fale", "Record the bug by voice. QAL listens until you stop and then transcribes it.", "Grave o problema por voz. O QAL escuta até você parar e depois transcreve."),
                new SpotlightStep(SelectElementButton, "Select object", "Selecionar objeto", "Point to the Windows control involved in the issue without activating it.", "Aponte para o controle do Windows envolvido sem ativá-lo."),
                new SpotlightStep(CaptureScreenButton, "Screenshot", "Captura de tela", "Capture a clean screenshot. A selected object is marked only in the evidence preview.", "Capture uma imagem limpa. O objeto selecionado é marcado apenas na prévia de evidência."),
                new SpotlightStep(AiAssistantBox, "AI Assistant", "AI Assistant", "Optional conservative local technical review. It adds investigation context without claiming a root cause.", "Revisão técnica local conservadora e opcional. Adiciona contexto sem afirmar uma causa raiz."),
                new SpotlightStep(GenerateReportButton, "Structure report", "Estruturar relatório", "Build Standard, Technical and Evidence together. Missing evidence never blocks the flow.", "Gera Standard, Technical e Evidence juntos. Evidência ausente nunca bloqueia o fluxo.")
            });
    }

    /// <summary>
    /// Toggles between the full panel and a 124×52 strip holding only the logo and the collapse and
    /// close buttons.
    /// </summary>
    private void CollapseButton_Click(object sender, RoutedEventArgs e)
    {
        collapsed = !collapsed;
        if (collapsed)
        {
            tutorial?.Close();
            // Saves the current size before shrinking, so expand restores it.
            expandedWidth = Width;
            expandedHeight = Height;
            Body.Visibility = Visibility.Collapsed;
            BrandText.Visibility = Visibility.Collapsed;
            SettingsButton.Visibility = Visibility.Collapsed;
            HelpButton.Visibility = Visibility.Collapsed;
            HeaderLogo.Width = HeaderLogo.Height = 32;
            CollapseButton.Width = CollapseButton.Height = 28;
            CollapseButton.Margin = new Thickness(0);
            CollapseButton.Content = "\uE922";
            System.Windows.Automation.AutomationProperties.SetName(CollapseButton, QalLocalization.T("Maximize QAL", "Maximizar QAL"));
            CloseButton.Width = CloseButton.Height = 28;
            CloseButton.Margin = new Thickness(5, 0, 0, 0);
            Shell.Padding = new Thickness(8);
            Shell.CornerRadius = new CornerRadius(15);
            ShellShadow.BlurRadius = 20;
            ShellShadow.ShadowDepth = 5;
            Width = 124;
            Height = 52;
            // Recorded before hiding; once hidden, IsVisible would read false.
            reviewWasVisible = reviewWindow?.IsVisible == true;
            settingsWasVisible = settingsWindow?.IsVisible == true;
            reviewWindow?.Hide();
            settingsWindow?.Hide();
            // Updates the layout first so the clamp to the work area uses the new size.
            UpdateLayout();
            MonitorPlacement.ClampToWorkArea(this);
        }
        else
        {
            // Expanding restores the saved size and the larger chrome, then shows the side windows
            // that were visible before the collapse.
            Width = expandedWidth;
            Height = expandedHeight;
            Body.Visibility = Visibility.Visible;
            BrandText.Visibility = Visibility.Visible;
            SettingsButton.Visibility = Visibility.Visible;
            HelpButton.Visibility = Visibility.Visible;
            HeaderLogo.Width = HeaderLogo.Height = 48;
            CollapseButton.Width = CollapseButton.Height = 36;
            CollapseButton.Margin = new Thickness(6, 0, 0, 0);
            CollapseButton.Content = "\uE921";
            System.Windows.Automation.AutomationProperties.SetName(CollapseButton, QalLocalization.T("Minimize QAL", "Minimizar QAL"));
            CloseButton.Width = CloseButton.Height = 36;
            CloseButton.Margin = new Thickness(6, 0, 0, 0);
            Shell.Padding = new Thickness(18);
            Shell.CornerRadius = new CornerRadius(22);
            ShellShadow.BlurRadius = 30;
            ShellShadow.ShadowDepth = 8;
            UpdateLayout();
            MonitorPlacement.ClampToWorkArea(this);
            if (reviewWasVisible && reviewWindow is not null)
            {
                reviewWindow.Show();
                PositionReviewWindow();
            }
            if (settingsWasVisible && settingsWindow is not null)
            {
                settingsWindow.Show();
                settingsWindow.PositionNextTo(this);
            }
        }
    }

    private void OverlayWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            // While collapsed the side windows are already hidden; the state recorded by the
            // collapse is kept for the expand.
            if (!collapsed)
            {
                reviewWasVisible = reviewWindow?.IsVisible == true;
                settingsWasVisible = settingsWindow?.IsVisible == true;
            }
            reviewWindow?.Hide();
            settingsWindow?.Hide();
        }
        else if (!collapsed && reviewWasVisible && reviewWindow is not null)
        {
            reviewWindow.Show();
            PositionReviewWindow();
        }

        // The same restore rule applies to the settings window, checked separately from the review
        // window.
        if (WindowState != WindowState.Minimized && !collapsed && settingsWasVisible && settingsWindow is not null)
        {
            settingsWindow.Show();
            settingsWindow.PositionNextTo(this);
        }
    }

    private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            // DragMove returns once the mouse button is released. The panel is then pulled back
            // inside the work area and the side windows follow.
            DragMove();
            MonitorPlacement.ClampToWorkArea(this);
            PositionAuxiliaryWindows();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string DisplayElementName(SelectedElementInfo selected)
    {
        // Falls back to the control type when the element has no usable name.
        return string.IsNullOrWhiteSpace(selected.Name) ? selected.ControlType : selected.Name;
    }
}
