/*
 * Final wizard step that shows the collected session values, then validates and applies them when
 * the operator confirms. The apply handler runs in a fixed order: a raw TCP probe of port 443 on
 * the tenant host, a gateway login check, writing secrets to the local store, saving wizard
 * defaults, registering and starting the Windows service, and creating the watchdog task. Each
 * failed check asks the operator whether to go on, with No as the default. Every path ends on
 * ApplyResultPage with a single SetupResult, except when the operator declines, which leaves the
 * page open. All steps share App.Session, which earlier pages fill.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EvraVio.Setup.Core.Application;
using EvraVio.Setup.Core.Contracts;
using EvraVio.Setup.Core.Infrastructure;
using EvraVio.Setup.Windows.Infrastructure;

namespace EvraVio.Setup.Windows.Pages;

public partial class ReviewPage : System.Windows.Controls.Page
{
    /// <summary>
    /// Re-entry guard for the async void handler: while its awaits are pending, a second click
    /// returns at once instead of starting a parallel apply.
    /// </summary>
    private bool _isApplying;

    public ReviewPage()
    {
        InitializeComponent();

        // Read-only summary; this page never writes back to the session.
        var session = App.Session;
        InstanceText.Text = $"Instância: {session.InstanceName}";
        ConfigText.Text = $"Config: {session.ConfigFilePath}";
        TenantText.Text = $"Domínio (tenant): {session.ApiTenantSubdomain}";
        GatewayText.Text = $"Nome do gateway: {session.ApiGatewayName}";
        UsernameText.Text = $"Usuário: {session.ApiUsername}";
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.GoBack();
    }

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isApplying)
        {
            return;
        }

        _isApplying = true;
        SetBusy(true, "Iniciando validação...");

        try
        {
            var baseUrl = SetupOrchestrator.GetBaseUrlForSession(App.Session);
            var fqdn = BuildTenantHost(App.Session.ApiTenantSubdomain, baseUrl);
            var port443Ok = false;
            var port443Error = string.Empty;

            // A null host from BuildTenantHost skips the probe and counts as a failure, so the
            // operator is still asked before saving.
            if (!string.IsNullOrWhiteSpace(fqdn))
            {
                try
                {
                    using var client = new TcpClient();
                    var connectTask = client.ConnectAsync(fqdn, 443);
                    // Races the connect against a 4-second delay; on timeout the pending connect
                    // is left behind, and the using disposes the client when this block exits.
                    var completed = await Task.WhenAny(connectTask, Task.Delay(4000));

                    if (completed == connectTask && client.Connected)
                    {
                        port443Ok = true;
                    }
                    else
                    {
                        port443Error = $"Não foi possível conectar na porta 443 de {fqdn} (timeout ou bloqueio de firewall).";
                    }
                }
                catch (Exception ex)
                {
                    port443Error = $"Erro ao testar porta 443 de {fqdn}: {ex.Message}";
                }
            }
            else
            {
                port443Error = "Não foi possível resolver o domínio base para testar a porta 443.";
            }

            if (!port443Ok)
            {
                // Hides the overlay so the dialog is usable; returning here still runs the
                // finally, which re-enables the buttons.
                SetBusy(false);
                var proceed = System.Windows.MessageBox.Show(
                    $"Falha ao validar conectividade HTTPS (porta 443) antes de salvar as credenciais.\n\nDetalhe: {port443Error}\n\nDeseja salvar mesmo assim?\nRecomendado: Não (corrija a rede/firewall antes de prosseguir).",
                    "Validação de HTTPS falhou",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No);

                if (proceed != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }

                SetBusy(true, "Salvando credenciais sem validação de HTTPS... (forçado pelo operador)");
            }

            var orchestrator = new SetupOrchestrator(new SecretStoreAdapter());

            // Async step awaited on the UI context, unlike the Task.Run steps below, so the login
            // call must not block.
            var loginValidation = await RunStepAsyncWithCancellation(
                "Validando login com as credenciais informadas...",
                ct => orchestrator.ValidateGatewayLoginAsync(App.Session, ct));

            if (!loginValidation.Success)
            {
                SetBusy(false);
                var statusPart = loginValidation.StatusCode.HasValue
                    ? $" (HTTP {loginValidation.StatusCode.Value})"
                    : string.Empty;

                var displayMessage = $"{loginValidation.UserMessage}{statusPart}";

                var proceed = System.Windows.MessageBox.Show(
                    $"Falha ao validar login antes de salvar as credenciais.\n\nDetalhe: {displayMessage}\n\nDeseja salvar mesmo assim?\nRecomendado: Não (manter credenciais atuais).",
                    "Validação de login falhou",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No);

                if (proceed != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }

                SetBusy(true, "Salvando credenciais sem validação prévia... (forçado pelo operador)");
            }

            // Runs even when login validation failed but the operator chose to save anyway.
            var result = await RunStepAsync(
                "Gravando segredos no cofre local...",
                () => orchestrator.Apply(App.Session));

            // Replaces a plain success message with one saying the save was forced, so the result
            // page still reports success but prompts a manual check.
            if (result.Success && !loginValidation.Success)
            {
                result = SetupResult.Ok("As credenciais foram salvas mesmo com falha na validação de login prévia. Execute uma integração manual para confirmar o acesso na API.");
            }

            if (result.Success)
            {
                // Always yields true; this step only moves the save off the UI thread and shows
                // its status.
                await RunStepAsync(
                    "Salvando preferências do assistente...",
                    () =>
                    {
                        WizardDefaultsStore.Save(App.Session.ApiTenantSubdomain, App.Session.ApiGatewayName);
                        return true;
                    });

                var (serviceOk, serviceMessage) = await RunStepAsync(
                    "Registrando e iniciando serviço (isso pode levar alguns segundos)...",
                    () => WindowsServiceRegistration.EnsureInstalledAndRunning(App.Session));

                if (!serviceOk)
                {
                    result = SetupResult.Fail($"Segredos aplicados, mas houve falha no registro/início do serviço: {serviceMessage}");
                }
                else
                {
                    // Marked as installed once the service is running, before the watchdog step,
                    // so this mark stays even if the watchdog task fails.
                    WizardDefaultsStore.MarkEnvironmentInstalledByInstance(App.Session.InstanceName);
                    var (watchdogOk, watchdogMessage) = await RunStepAsync(
                        "Criando tarefa watchdog...",
                        () => WindowsServiceRegistration.EnsureWatchdogInstalled(App.Session.InstanceName));

                    if (!watchdogOk)
                    {
                        result = SetupResult.Fail($"Segredos e serviço aplicados, mas houve falha no registro da tarefa watchdog: {watchdogMessage}");
                    }
                }
            }

            SetBusy(false);
            NavigationService?.Navigate(new ApplyResultPage(result));
        }
        catch (Exception ex)
        {
            // Any exception in the flow, including from the dialogs or navigation, ends on the
            // result page as a failure with the exception message.
            SetBusy(false);
            NavigationService?.Navigate(new ApplyResultPage(
                SetupResult.Fail($"Falha inesperada ao aplicar configuração: {ex.Message}")));
        }
        finally
        {
            SetBusy(false);
            _isApplying = false;
        }
    }

    /// <summary>
    /// Sets the status text, then yields so WPF can render it before Task.Run starts the blocking
    /// work on the thread pool. The await resumes on the UI thread, so callers can touch controls
    /// afterwards.
    /// </summary>
    private async Task<T> RunStepAsync<T>(string message, Func<T> step)
    {
        BusyStatusText.Text = message;
        await Task.Yield();
        return await Task.Run(step);
    }

    private async Task<T> RunStepAsyncWithCancellation<T>(string message, Func<CancellationToken, Task<T>> step)
    {
        BusyStatusText.Text = message;
        await Task.Yield();
        // Passes a token that never cancels; the name reflects the delegate shape, not an abort
        // option.
        return await step(CancellationToken.None);
    }

    private static string? BuildTenantHost(string tenantSubdomain, string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(tenantSubdomain) || string.IsNullOrWhiteSpace(baseUrl))
        {
            return null;
        }

        var normalizedBaseUrl = baseUrl.Trim();
        if (Uri.TryCreate(normalizedBaseUrl, UriKind.Absolute, out var parsedUri) && !string.IsNullOrWhiteSpace(parsedUri.Host))
        {
            normalizedBaseUrl = parsedUri.Host;
        }
        else
        {
            // Fallback for strings that are not absolute URIs, for example "example.com/v1": strip
            // any scheme text and cut at the first slash, leaving "example.com".
            normalizedBaseUrl = normalizedBaseUrl
                .Replace("https://", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("http://", string.Empty, StringComparison.OrdinalIgnoreCase);

            var slashIndex = normalizedBaseUrl.IndexOf('/');
            if (slashIndex >= 0)
            {
                normalizedBaseUrl = normalizedBaseUrl[..slashIndex];
            }
        }

        // Drops leading and trailing dots so a value like ".example.com." cannot produce a double
        // dot after the tenant.
        normalizedBaseUrl = normalizedBaseUrl.Trim().Trim('.');
        if (string.IsNullOrWhiteSpace(normalizedBaseUrl))
        {
            return null;
        }

        return $"{tenantSubdomain}.{normalizedBaseUrl}";
    }

    private void SetBusy(bool isBusy, string? message = null)
    {
        BusyOverlay.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
        BackButton.IsEnabled = !isBusy;
        ApplyButton.IsEnabled = !isBusy;
        // Sets the wait cursor for the whole app, not just this page, so every busy-on call needs
        // a matching busy-off.
        Mouse.OverrideCursor = isBusy ? Cursors.Wait : null;

        // A blank message leaves the previous status text as it was; SetBusy(false) therefore
        // never clears it.
        if (!string.IsNullOrWhiteSpace(message))
        {
            BusyStatusText.Text = message;
        }
    }
}
