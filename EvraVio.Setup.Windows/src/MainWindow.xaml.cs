/*
 * Hosts the setup page and the operations page in one frame and switches between them, disabling
 * the button of the page on display.
 */
using EvraVio.Setup.Windows.Pages;
using System.Windows;

namespace EvraVio.Setup.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both pages are created once and reused, so each keeps its state across switches.
    /// </summary>
    private readonly WelcomePage _welcomePage = new();
    private readonly OperationsPage _operationsPage = new();

    public MainWindow()
    {
        InitializeComponent();
        OpenSetup();
    }

    public void OpenSetup()
    {
        WizardFrame.Navigate(_welcomePage);
        SetupNavButton.IsEnabled = false;
        OperationsNavButton.IsEnabled = true;
    }

    public void OpenOperations()
    {
        // The environment list is rebuilt on each switch to match what is installed now.
        _operationsPage.RefreshEnvironmentList();
        WizardFrame.Navigate(_operationsPage);
        SetupNavButton.IsEnabled = true;
        OperationsNavButton.IsEnabled = false;
    }

    public string GetCurrentEnvironmentForOperations() => _operationsPage.GetSelectedEnv();

    private void SetupNavButton_Click(object sender, RoutedEventArgs e) => OpenSetup();
    private void OperationsNavButton_Click(object sender, RoutedEventArgs e) => OpenOperations();
}
