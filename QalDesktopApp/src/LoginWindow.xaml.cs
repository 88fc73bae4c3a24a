using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace QalDesktop.App;

/// <summary>
/// The account gate App shows before the overlay. ShowDialog returns true only once the QAL Cloud
/// answers that the account has access; closing it any other way ends the app.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly SettingsStore store;
    private readonly QalSettings settings;
    private readonly QalCloudClient cloud;

    public LoginWindow(SettingsStore settingsStore, QalSettings current)
    {
        InitializeComponent();
        store = settingsStore;
        settings = current;
        cloud = new QalCloudClient(settings.InstallId);
        EmailBox.Text = settings.AccountEmail;
        QalLocalization.Apply(this);
        Loaded += async (_, _) => await VerifyAccessAsync();
    }

    /// <summary>
    /// Opens the overlay on access; otherwise shows the trial and plans with the plan and status,
    /// or the sign-in part when there is no session or the account cannot be read.
    /// </summary>
    private async Task VerifyAccessAsync()
    {
        StatusText.Text = QalLocalization.T("Checking QAL session…", "Verificando sessão QAL…");
        if (!cloud.HasSession)
        {
            ShowSignIn(string.Empty);
            return;
        }
        try
        {
            var account = await cloud.GetAccountAsync();
            if (account.Access)
            {
                DialogResult = true;
                return;
            }
            SignInPanel.Visibility = Visibility.Collapsed;
            AccessPanel.Visibility = Visibility.Visible;
            PlanStatusText.Text = QalLocalization.T($"Plan: {account.Plan} · {account.Status}", $"Plano: {account.Plan} · {account.Status}");
            StartTrialButton.IsEnabled = !account.TrialUsed;
            StatusText.Text = string.Empty;
        }
        catch (Exception error)
        {
            ShowSignIn(error.Message);
        }
    }

    private void ShowSignIn(string message)
    {
        AccessPanel.Visibility = Visibility.Collapsed;
        SignInPanel.Visibility = Visibility.Visible;
        StatusText.Text = message;
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // The same local check as the Settings sign-in; everything else is left to the server.
        if (string.IsNullOrWhiteSpace(email) || PasswordBox.Password.Length < 6)
        {
            StatusText.Text = QalLocalization.T("Enter a valid email and password.", "Informe e-mail e senha válidos.");
            return;
        }
        SignInButton.IsEnabled = false;
        StatusText.Text = QalLocalization.T("Signing in to QAL…", "Entrando no QAL…");
        try
        {
            settings.AccountEmail = await cloud.SignInAsync(email, PasswordBox.Password);
            store.Save(settings);
            PasswordBox.Clear();
            await VerifyAccessAsync();
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private async void StartTrial_Click(object sender, RoutedEventArgs e)
    {
        StartTrialButton.IsEnabled = false;
        try
        {
            await cloud.StartTrialAsync();
            await VerifyAccessAsync();
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
            StartTrialButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The button's Tag names the plan ("pro" or "team"); its checkout page opens in the browser.
    /// </summary>
    private async void ChoosePlan_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var url = await cloud.CreateCheckoutAsync((string)((FrameworkElement)sender).Tag);
            if (string.IsNullOrWhiteSpace(url))
                StatusText.Text = QalLocalization.T("QAL Cloud returned no checkout page.", "O QAL Cloud não retornou a página de checkout.");
            else
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            StatusText.Text = error.Message;
        }
    }

    private async void VerifyAccess_Click(object sender, RoutedEventArgs e) => await VerifyAccessAsync();

    private void OpenAccountWeb_Click(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("https://account-portal.example/") { UseShellExecute = true });

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void LoginHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}
