/*
 * Wizard page that collects the tenant subdomain, gateway name and API credentials, checks them
 * locally, and stores them in App.Session before moving to ReviewPage. No network call happens
 * here; the connection checks run on the review page.
 */
using System.Text.RegularExpressions;
using System.Windows;
using EvraVio.Setup.Windows.Infrastructure;

namespace EvraVio.Setup.Windows.Pages;

public partial class SecretsPage : System.Windows.Controls.Page
{
    /// <summary>
    /// Matches one DNS label: 1 to 63 characters, letters, digits and hyphens, starting and ending
    /// with a letter or digit. "my-tenant" passes, while "-abc", "abc-" and a 64-character value
    /// fail. Uppercase letters pass.
    /// </summary>
    private static readonly Regex SubdomainRegex = new("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public SecretsPage()
    {
        InitializeComponent();

        // Prioritize values already in the session;
        // only fall back to persisted wizard defaults when session is empty.
        var session = App.Session;
        // If either field is set, both come from the session, so a blank one is not filled from
        // the saved defaults.
        if (!string.IsNullOrWhiteSpace(session.ApiTenantSubdomain) || !string.IsNullOrWhiteSpace(session.ApiGatewayName))
        {
            TenantBox.Text = session.ApiTenantSubdomain;
            GatewayNameBox.Text = session.ApiGatewayName;
        }
        else
        {
            var (savedTenant, savedGatewayName) = WizardDefaultsStore.Load();
            TenantBox.Text = savedTenant;
            GatewayNameBox.Text = savedGatewayName;
        }

        // Credentials always come from the session and are never loaded from the saved defaults.
        UsernameBox.Text = session.ApiUsername;
        PasswordBox.Password = session.ApiPassword;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.GoBack();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        var tenant = TenantBox.Text.Trim();
        var gatewayName = GatewayNameBox.Text.Trim();
        var username = UsernameBox.Text.Trim();
        // Unlike the other fields, the password is not trimmed, so surrounding spaces are kept.
        var password = PasswordBox.Password;

        if (string.IsNullOrWhiteSpace(tenant) ||
            string.IsNullOrWhiteSpace(gatewayName) ||
            string.IsNullOrWhiteSpace(username) ||
            string.IsNullOrWhiteSpace(password))
        {
            System.Windows.MessageBox.Show(
                "Preencha todos os campos.",
                "Campos obrigatórios",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        if (!SubdomainRegex.IsMatch(tenant))
        {
            System.Windows.MessageBox.Show(
                "Subdomínio inválido. Use apenas letras, números e hífen, sem hífen no início ou no fim.",
                "Validação de subdomínio",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            TenantBox.Focus();
            return;
        }

        if (gatewayName.Length > 50)
        {
            System.Windows.MessageBox.Show(
                "Nome do gateway inválido. O limite é de 50 caracteres.",
                "Validação de nome do gateway",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            GatewayNameBox.Focus();
            return;
        }

        // The session is written only after every check passes; ReviewPage reads these values in
        // its constructor, so they must be set before the navigation below.
        var session = App.Session;
        session.ApiTenantSubdomain = tenant;
        session.ApiGatewayName = gatewayName;
        session.ApiUsername = username;
        session.ApiPassword = password;

        NavigationService?.Navigate(new ReviewPage());
    }
}
