/*
 * Code-behind for a borderless settings window with three panels (account, app connections and
 * privacy). It edits one shared QalSettings object, persists it through SettingsStore after each
 * change and raises SettingsSaved with that same object. Account and connection actions go through
 * a QalCloudClient built from the install id. Connecting an app opens a web authorization page,
 * then a two-second DispatcherTimer polls the cloud until the provider reports connected or the
 * poll limit is reached. Async handlers capture the selected connection before awaiting and drop
 * answers that arrive after the user has picked another app.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace QalDesktop.App;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Receives the settings object after every successful change; the window never reloads
    /// settings from it.
    /// </summary>
    private readonly SettingsStore store;
    /// <summary>
    /// Shared, mutable settings instance passed in by the caller; this window edits it in place
    /// rather than working on a copy.
    /// </summary>
    private readonly QalSettings settings;
    /// <summary>
    /// Created per window; its HasSession flag decides which account panel is shown and whether
    /// connection actions may run.
    /// </summary>
    private readonly QalCloudClient cloud;
    /// <summary>
    /// Drives OAuth completion polling; stopped on success, on the poll limit, when no connection
    /// is selected, or when the window closes.
    /// </summary>
    private readonly DispatcherTimer oauthPollTimer;
    /// <summary>
    /// Set only by ConnectionKindBox_SelectionChanged; async methods snapshot it and compare it
    /// after each await to detect a switch.
    /// </summary>
    private AppConnection? selectedConnection;
    private SpotlightTutorial? tutorial;
    /// <summary>
    /// Tick counter for the current OAuth attempt, reset to zero each time the timer is started.
    /// </summary>
    private int oauthPolls;
    /// <summary>
    /// Raised with the shared settings object after each save, so subscribers see the same instance
    /// this window mutates.
    /// </summary>
    public event EventHandler<QalSettings>? SettingsSaved;


    /// <summary>
    /// Selects which panel SetTab shows; exactly one section is visible at a time.
    /// </summary>
    private enum SettingsSection
    {
        Account,
        Connections,
        Privacy
    }
    public SettingsWindow(SettingsStore settingsStore, QalSettings current)
    {
        InitializeComponent();
        store = settingsStore;
        settings = current;
        // The cloud client is keyed by the install id stored in settings.
        cloud = new(settings.InstallId);
        // At two seconds per tick, the limit of 90 polls in OauthPollTimer_Tick gives about three
        // minutes before giving up.
        oauthPollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        oauthPollTimer.Tick += OauthPollTimer_Tick;
        EmailBox.Text = settings.AccountEmail;
        // SelectComboTag falls back to the first item when no item's Tag matches the stored value.
        SelectComboTag(UiLanguageBox, settings.UiLanguage);
        SelectComboTag(SpeechLanguageBox, settings.SpeechLanguage);
        KeepRecordingsBox.IsChecked = settings.KeepVoiceRecordings;
        // Lists connection kinds in settings order; selectedConnection is resolved from the chosen
        // kind in ConnectionKindBox_SelectionChanged.
        ConnectionKindBox.ItemsSource = settings.Connections.Select(item => item.Kind);
        ConnectionKindBox.SelectedIndex = 0;
        SetTab(SettingsSection.Account);
        RefreshAccountUi();
        // Localization is applied last, after all texts have been set.
        QalLocalization.Apply(this);
    }

    public void PositionNextTo(Window source) => MonitorPlacement.PlaceAdjacent(this, source, 14);

    /// <summary>
    /// Validates locally, signs in, persists the returned email, then fetches the plan to show; the
    /// button stays disabled until every await finishes.
    /// </summary>
    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // Rejects a blank email or a password shorter than six characters before any network call.
        if (string.IsNullOrWhiteSpace(email) || PasswordBox.Password.Length < 6)
        {
            AccountStatus.Text = QalLocalization.T("Enter a valid email and password.", "Informe e-mail e senha válidos.");
            return;
        }
        SignInButton.IsEnabled = false;
        AccountStatus.Text = QalLocalization.T("Signing in to QAL…", "Entrando no QAL…");
        try
        {
            // The stored email is the value returned by the sign-in call, not the raw text box
            // value.
            settings.AccountEmail = await cloud.SignInAsync(email, PasswordBox.Password);
            // The password box is cleared only on success; on failure it keeps its content so the
            // user can retry.
            PasswordBox.Clear();
            store.Save(settings);
            var status = await cloud.GetAccountAsync();
            // Shows the plan name with active or inactive wording depending on the Access flag.
            PlanText.Text = status.Access
                ? QalLocalization.T(status.Plan + " plan · active access", "Plano " + status.Plan + " · acesso ativo")
                : QalLocalization.T(status.Plan + " plan · inactive access", "Plano " + status.Plan + " · acesso inativo");
            AccountStatus.Text = QalLocalization.T("✓ Account connected", "✓ Conta conectada");
            RefreshAccountUi();
            SettingsSaved?.Invoke(this, settings);
        }
        catch (Exception ex)
        {
            // Any failure, including one from the plan lookup after a successful sign-in, is shown
            // as the exception message.
            AccountStatus.Text = ex.Message;
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Signing out requires every app to be disconnected on the server first; local connection
    /// state is reset only afterwards.
    /// </summary>
    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        AccountStatus.Text = QalLocalization.T("Disconnecting apps before signing out…", "Desconectando apps antes de encerrar a sessão…");
        var failures = await cloud.DisconnectAllAsync(settings.Connections);
        // Any failed disconnect cancels the sign-out and lists the failures joined with " · ",
        // leaving the session intact.
        if (failures.Count > 0)
        {
            AccountStatus.Text = QalLocalization.T("Sign out canceled. Some apps could not be disconnected: ", "Sessão mantida. Alguns apps não puderam ser desconectados: ") + string.Join(" · ", failures);
            return;
        }
        await cloud.SignOutAsync();
        // Resets each connection locally so no stale destination survives into a later session.
        foreach (var connection in settings.Connections)
        {
            connection.Enabled = false;
            connection.LastStatus = QalLocalization.T("Not connected", "Não conectado");
            connection.SelectedDestination = string.Empty;
            connection.SelectedDestinationLabel = string.Empty;
        }
        store.Save(settings);
        RefreshAccountUi();
        RefreshConnectedApps();
        AccountStatus.Text = QalLocalization.T("Session ended. Apps were disconnected.", "Sessão encerrada. Os apps foram desconectados.");
        SettingsSaved?.Invoke(this, settings);
        // Deferred through the dispatcher so the return to login runs after this handler has
        // finished updating the window.
        Dispatcher.BeginInvoke(new Action(() => ((App)Application.Current).ReturnToLogin()));
    }

    /// <summary>
    /// Toggles the signed-in card and signed-out panel from the client's session flag, and clears
    /// the plan text when signed out.
    /// </summary>
    private void RefreshAccountUi()
    {
        var signedIn = cloud.HasSession;
        SignedInCard.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignedOutPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        SignedInEmail.Text = settings.AccountEmail;
        if (!signedIn) PlanText.Text = string.Empty;
    }

    /// <summary>
    /// Requires a selected app and an active session; without a session it switches to the Account
    /// tab instead of connecting.
    /// </summary>
    private async void ConnectWeb_Click(object sender, RoutedEventArgs e)
    {
        if (selectedConnection is null) return;
        if (!cloud.HasSession)
        {
            ConnectorStatus.Text = QalLocalization.T("Sign in to QAL on the Account tab before connecting an app.", "Entre na conta QAL na aba Conta antes de conectar um app.");
            SetTab(SettingsSection.Account);
            return;
        }
        ConnectWebButton.IsEnabled = false;
        ConnectorStatus.Text = QalLocalization.T(
            "Opening " + selectedConnection.Kind + " authorization…",
            "Abrindo autorização do " + selectedConnection.Kind + "…");
        try
        {
            var url = await cloud.GetConnectUrlAsync(selectedConnection.Provider);
            // An empty URL skips the browser step and goes straight to a refresh that also loads
            // destinations.
            if (string.IsNullOrWhiteSpace(url))
            {
                await RefreshSelectedConnectionAsync(true);
                return;
            }
            // UseShellExecute is needed so the URL opens in the default browser rather than being
            // run as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            // The counter is reset before starting so each attempt gets the full poll budget.
            oauthPolls = 0;
            oauthPollTimer.Start();
            ProviderState.Text = QalLocalization.T("Waiting for web authorization…", "Aguardando autorização na web…");
        }
        catch (Exception ex)
        {
            ConnectorStatus.Text = ex.Message;
            ConnectWebButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Each tick counts as a poll, whether the check succeeds, fails or throws.
    /// </summary>
    private async void OauthPollTimer_Tick(object? sender, EventArgs e)
    {
        if (selectedConnection is null)
        {
            oauthPollTimer.Stop();
            return;
        }
        oauthPolls++;
        try
        {
            // On connection the timer stops first, so later ticks do not trigger a second refresh.
            if (await cloud.IsConnectedAsync(selectedConnection.Provider))
            {
                oauthPollTimer.Stop();
                await RefreshSelectedConnectionAsync(true);
            }
            else if (oauthPolls >= 90)
            {
                oauthPollTimer.Stop();
                ConnectWebButton.IsEnabled = true;
                ProviderState.Text = QalLocalization.T("The connection was not completed.", "A conexão não foi concluída.");
            }
        }
        catch
        {
            // Errors are ignored until the limit, so transient failures keep polling; at the limit
            // only the button is re-enabled.
            if (oauthPolls >= 90)
            {
                oauthPollTimer.Stop();
                ConnectWebButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Queries the provider's connection state, updates the connection and its controls, optionally
    /// loads destinations, then saves and notifies.
    /// </summary>
    private async Task RefreshSelectedConnectionAsync(bool loadDestinations)
    {
        if (selectedConnection is null) return;
        try
        {
            var connection = selectedConnection;
            var connected = await cloud.IsConnectedAsync(connection.Provider);
            // Another app selected meanwhile refreshes itself; this answer belongs to the old one.
            if (connection != selectedConnection) return;
            // The local Enabled flag follows the server's answer, including turning off a
            // connection the server no longer reports.
            selectedConnection.Enabled = connected;
            selectedConnection.LastStatus = connected
                ? QalLocalization.T("Connected", "Conectado")
                : QalLocalization.T("Not connected", "Não conectado");
            ProviderState.Text = connected ? QalLocalization.T("✓ Connected", "✓ Conectado") : QalLocalization.T("Not connected", "Não conectado");
            // The status foreground brush is picked by connection state.
            ProviderState.Foreground = new SolidColorBrush(connected ? Color.FromRgb(143, 240, 167) : Color.FromRgb(154, 160, 170));
            ConnectWebButton.Content = connected ? QalLocalization.T("Connected", "Conectado") : QalLocalization.T("Connect on the web", "Conectar pela web");
            // Connect and Disconnect buttons are kept mutually exclusive by the connected state.
            ConnectWebButton.IsEnabled = !connected;
            DisconnectButton.IsEnabled = connected;
            // Destination loading errors land in this method's catch and show in ConnectorStatus.
            if (connected && loadDestinations) await LoadDestinationsAsync();
            // Saved even when not connected, so a revoked connection is persisted as disabled.
            store.Save(settings);
            RefreshConnectedApps();
            SettingsSaved?.Invoke(this, settings);
        }
        catch (Exception ex)
        {
            ConnectorStatus.Text = ex.Message;
            ConnectWebButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Has no catch of its own; callers report failures in their own status text.
    /// </summary>
    private async Task LoadDestinationsAsync()
    {
        if (selectedConnection is null) return;
        DestinationStatus.Text = QalLocalization.T("Loading destinations…", "Carregando destinos…");
        var connection = selectedConnection;
        var options = await cloud.GetDestinationsAsync(connection.Provider);
        // A reply for an app that is no longer selected is dropped before touching the destination
        // list.
        if (connection != selectedConnection) return;
        DestinationBox.ItemsSource = options;
        // Reselects the saved destination by Id; if none matches and exactly one option exists,
        // that option is selected.
        var selected = options.FirstOrDefault(item => item.Id == selectedConnection.SelectedDestination);
        if (selected is not null) DestinationBox.SelectedItem = selected;
        else if (options.Count == 1) DestinationBox.SelectedIndex = 0;
        // For example, three options and no saved match leave nothing selected and ask the user to
        // choose.
        DestinationStatus.Text = options.Count switch
        {
            0 => QalLocalization.T("No destination is available for this account.", "Nenhum destino disponível para esta conta."),
            1 => QalLocalization.T("The only destination was selected automatically.", "Destino único selecionado automaticamente."),
            _ => QalLocalization.T("Choose where reports will be sent.", "Escolha onde os relatórios serão enviados.")
        };
    }

    private async void RefreshDestinations_Click(object sender, RoutedEventArgs e)
    {
        try { await LoadDestinationsAsync(); }
        catch (Exception ex) { DestinationStatus.Text = ex.Message; }
    }

    /// <summary>
    /// The server disconnect runs first; local state is cleared only if it does not throw.
    /// </summary>
    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        if (selectedConnection is null) return;
        try
        {
            await cloud.DisconnectAsync(selectedConnection.Provider);
            selectedConnection.Enabled = false;
            selectedConnection.SelectedDestination = string.Empty;
            selectedConnection.SelectedDestinationLabel = string.Empty;
            DestinationBox.ItemsSource = null;
            store.Save(settings);
            // Refreshes without loading destinations, since the list was just cleared.
            await RefreshSelectedConnectionAsync(false);
        }
        catch (Exception ex) { ConnectorStatus.Text = ex.Message; }
    }

    /// <summary>
    /// Finds the first connection whose Kind equals the selected text; with no match it returns and
    /// leaves the panel unchanged.
    /// </summary>
    private async void ConnectionKindBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var kind = ConnectionKindBox.SelectedItem?.ToString();
        selectedConnection = settings.Connections.FirstOrDefault(item => item.Kind == kind);
        if (selectedConnection is null) return;
        ProviderTitle.Text = selectedConnection.Kind;
        DestinationLabel.Text = selectedConnection.Provider switch
        {
            "github" => "GitHub repository",
            "jira" => "Jira project",
            "linear" => "Linear team",
            "gitlab" => "GitLab project",
            "azure" => "Azure DevOps project",
            _ => "Destination"
        };
        // Clears the previous app's destinations before any new ones load.
        DestinationBox.ItemsSource = null;
        ProviderState.Text = selectedConnection.LastStatus;
        // When signed in, destinations are fetched only for apps already marked enabled; when
        // signed out, the stored LastStatus stays on screen.
        if (cloud.HasSession) await RefreshSelectedConnectionAsync(selectedConnection.Enabled);
        else
        {
            ConnectWebButton.IsEnabled = true;
            DisconnectButton.IsEnabled = false;
        }
    }

    private void DestinationBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as when ItemsSource is cleared, fails the pattern and saves nothing.
        if (selectedConnection is not null && DestinationBox.SelectedItem is DestinationOption option)
        {
            selectedConnection.SelectedDestination = option.Id;
            selectedConnection.SelectedDestinationLabel = option.Label;
            store.Save(settings);
            DestinationStatus.Text = QalLocalization.T("✓ Destination saved automatically", "✓ Destino salvo automaticamente");
            RefreshConnectedApps();
            SettingsSaved?.Invoke(this, settings);
        }
    }

    private void RefreshConnectedApps()
    {
        // Rebuilds a fresh list of enabled connections each time, so the control never holds a
        // live query.
        ConnectedAppsList.ItemsSource = settings.Connections.Where(item => item.Enabled).ToList();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Missing selections fall back to "en" for the interface and "en-US" for speech.
        settings.UiLanguage = (UiLanguageBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "en";
        settings.SpeechLanguage = (SpeechLanguageBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "en-US";
        settings.KeepVoiceRecordings = KeepRecordingsBox.IsChecked == true;
        store.Save(settings);
        // The language must be set before Apply runs so every open window is re-rendered in the
        // new language.
        QalLocalization.CurrentLanguage = settings.UiLanguage;
        foreach (Window window in Application.Current.Windows) QalLocalization.Apply(window);
        SaveStatus.Text = QalLocalization.T("✓ Settings saved", "✓ Configurações salvas");
        SettingsSaved?.Invoke(this, settings);
    }

    /// <summary>
    /// Shows the chosen panel, collapses the other two and highlights the matching tab button.
    /// </summary>
    private void SetTab(SettingsSection section)
    {
        AccountPanel.Visibility = section == SettingsSection.Account ? Visibility.Visible : Visibility.Collapsed;
        ConnectionsPanel.Visibility = section == SettingsSection.Connections ? Visibility.Visible : Visibility.Collapsed;
        PrivacyPanel.Visibility = section == SettingsSection.Privacy ? Visibility.Visible : Visibility.Collapsed;
        SetActive(AccountTab, section == SettingsSection.Account);
        SetActive(ConnectionsTab, section == SettingsSection.Connections);
        SetActive(PrivacyTab, section == SettingsSection.Privacy);
        // The connected-apps list is rebuilt each time the Connections tab opens.
        if (section == SettingsSection.Connections) RefreshConnectedApps();
    }

    /// <summary>
    /// Builds new brushes on each call, with colors picked by the active flag.
    /// </summary>
    private static void SetActive(Button button, bool active)
    {
        button.Background = new SolidColorBrush(active ? Color.FromRgb(43, 48, 64) : Color.FromRgb(23, 26, 32));
        button.BorderBrush = new SolidColorBrush(active ? Color.FromRgb(89, 100, 135) : Color.FromRgb(52, 58, 70));
    }

    /// <summary>
    /// Matches on the item's Tag string; with no match the first item is selected.
    /// </summary>
    private static void SelectComboTag(ComboBox box, string value) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag?.ToString() == value) ?? box.Items[0];

    private void AccountTab_Click(object sender, RoutedEventArgs e) => SetTab(SettingsSection.Account);
    private void ConnectionsTab_Click(object sender, RoutedEventArgs e) => SetTab(SettingsSection.Connections);
    private void PrivacyTab_Click(object sender, RoutedEventArgs e) => SetTab(SettingsSection.Privacy);

    /// <summary>
    /// Opens the Connections tab first so every highlighted control is visible, and closes any
    /// running tutorial before creating a new one.
    /// </summary>
    private void Help_Click(object sender, RoutedEventArgs e)
    {
        SetTab(SettingsSection.Connections);
        tutorial?.Close();
        tutorial = new SpotlightTutorial(SettingsRoot,
        [
            new SpotlightStep(ConnectionsTab, "Connections", "Conexões",
                "All app connections live in their own Settings tab.",
                "Todas as conexões ficam em uma aba própria dos Settings."),
            new SpotlightStep(ConnectionKindBox, "Choose an app", "Escolha um app",
                "Select GitHub, Jira, Linear, GitLab or Azure DevOps.",
                "Selecione GitHub, Jira, Linear, GitLab ou Azure DevOps."),
            new SpotlightStep(ConnectWebButton, "Connect", "Conectar",
                "Open the provider's official OAuth page. QAL detects completion automatically.",
                "Abra o OAuth oficial do provedor. O QAL detecta a conclusão automaticamente."),
            new SpotlightStep(DestinationBox, "Choose a destination", "Escolha o destino",
                "Select the repository, project or team that should receive reports.",
                "Selecione o repositório, projeto ou equipe que receberá os relatórios."),
            new SpotlightStep(ConnectedAppsList, "Connected apps", "Apps conectados",
                "Connected apps and their selected destinations appear here.",
                "Os apps conectados e seus destinos selecionados aparecem aqui.")
        ]);
    }

    private void OpenAccountWeb_Click(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("https://account-portal.example/") { UseShellExecute = true });
    private void OpenRecordingsFolder_Click(object sender, RoutedEventArgs e)
    {
        // Recordings folder under local application data.
        var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QAL Desktop", "Recordings");
        // CreateDirectory does nothing if the folder exists and ensures the shell has a path to
        // open.
        System.IO.Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void SettingsHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down, so it is called only on a pressed
        // state.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Stopping the timer keeps poll ticks from running against a closed window.
    /// </summary>
    protected override void OnClosed(EventArgs e) { tutorial?.Close(); oauthPollTimer.Stop(); base.OnClosed(e); }
}
