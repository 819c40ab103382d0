/*
 * Fills the first wizard page from the startup arguments; on Next it stores the trimmed instance
 * and config path in the shared App.Session and moves to SecretsPage, or shows a warning and stays
 * when either field is empty.
 */
using System.Windows;

namespace EvraVio.Setup.Windows.Pages;

public partial class WelcomePage : System.Windows.Controls.Page
{
    public WelcomePage()
    {
        InitializeComponent();

        // --instance and --config win; otherwise the --env environment supplies them, and prod when
        // --env is missing or unknown.
        var env = App.StartupEnvironment is { } startupEnv && GatewayOperationsService.EnvMap.ContainsKey(startupEnv)
            ? startupEnv
            : "prod";
        // EnvMap ignores case, so --env DEV picks dev and --env qa falls back to prod; either way
        // env is a key, so this indexer cannot throw.
        var info = GatewayOperationsService.EnvMap[env];
        InstanceBox.Text = App.StartupInstance ?? info.instance;
        ConfigPathBox.Text = App.StartupConfigPath ?? info.configPath;
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        var instanceName = InstanceBox.Text.Trim();
        var configFilePath = ConfigPathBox.Text.Trim();

        // The check runs after Trim, so input that is only spaces counts as empty and App.Session
        // keeps its earlier values.
        if (string.IsNullOrWhiteSpace(instanceName) || string.IsNullOrWhiteSpace(configFilePath))
        {
            System.Windows.MessageBox.Show(
                "Preencha todos os campos.",
                "Campos obrigatórios",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        var session = App.Session;
        session.InstanceName = instanceName;
        session.ConfigFilePath = configFilePath;

        NavigationService?.Navigate(new SecretsPage());
    }
}
