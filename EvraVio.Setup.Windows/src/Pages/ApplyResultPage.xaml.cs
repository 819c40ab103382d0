/*
 * Shows the result of applying the setup. The constructor sets the title, its colour and the
 * details from the result, with warnings on success and errors on failure. Closing records exit
 * code 0 or 1 through App and shuts down, and OnExit reports that code.
 */
using EvraVio.Setup.Core.Contracts;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvraVio.Setup.Windows.Pages;

public partial class ApplyResultPage : Page
{
    private readonly bool _success;
    /// <summary>
    /// Keeps the outcome so that Close can record the matching exit code before shutting down.
    /// </summary>
    public ApplyResultPage(SetupResult result)
    {
        InitializeComponent();
        _success = result.Success;
        if (result.Success)
        {
            TitleText.Text = "✔ Configuração aplicada com sucesso";
            TitleText.Foreground = new SolidColorBrush(Color.FromRgb(0, 128, 0));
            DetailText.Text =
                "Os segredos foram gravados no cofre local (DPAPI).\n" +
                "O arquivo config JSON do ambiente foi atualizado com referências secret:.\n\n" +
                $"Instância: {App.Session.InstanceName}\n\n" +
                "O setup tentou registrar/atualizar e iniciar o serviço automaticamente para esta instância.";

            if (result.Warnings.Count > 0)
            {
                // Warnings are added only on success. For example, warnings "a" and "b" add a
                // blank line, "Avisos:", "- a" and "- b".
                DetailText.Text += "\n\nAvisos:\n" + string.Join("\n", result.Warnings.Select(x => "- " + x));
            }
        }
        else
        {
            TitleText.Text = "✘ Falha ao aplicar configuração";
            TitleText.Foreground = new SolidColorBrush(Color.FromRgb(200, 0, 0));
            // Failure shows only the errors, separated by blank lines. Any warnings are not shown.
            DetailText.Text = string.Join("\n\n", result.Errors);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a Mark call, _exitCodeSet stays false and OnExit reports 2 instead of this
        // outcome.
        if (_success)
        {
            App.MarkSetupSucceeded();
        }
        else
        {
            App.MarkSetupFailed();
        }
        // Shutdown with no argument; OnExit still applies the recorded WizardExitCode.
        Application.Current.Shutdown();
    }
}
