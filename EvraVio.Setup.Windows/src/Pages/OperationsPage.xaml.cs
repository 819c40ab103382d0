/*
 * Shows service status, last success and error, recent log lines and command output for one
 * selected environment, and runs the gateway manually on demand. Refreshes and the manual run
 * share the _isBusy flag: while it is set, refreshes are dropped and both buttons are disabled. A
 * failed manual run is remembered so later refreshes keep showing it instead of the service's own
 * last error, until a manual run succeeds. Run progress is mirrored to the tray icon through App.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvraVio.Setup.Windows.Infrastructure;

namespace EvraVio.Setup.Windows.Pages;

public partial class OperationsPage : Page
{
    private readonly GatewayOperationsService _operations = new();
    private string _selectedEnv = "prod";
    private bool _isBusy;
    /// <summary>
    /// Set by a failed or throwing manual run and cleared by a successful one; while set, refreshes
    /// show _manualFailureSummary in place of the reported last error.
    /// </summary>
    private DateTime? _manualFailureAt;
    private string? _manualFailureSummary;

    public OperationsPage()
    {
        InitializeComponent();
        PopulateEnvironmentCombo();

        // The environment from --env is preferred, else prod; if it is not listed the first item
        // is taken, e.g. --env qa with only prod listed selects prod, and an empty list leaves
        // nothing selected.
        string? preferredEnv = App.StartupEnvironment;
        if (!string.IsNullOrWhiteSpace(preferredEnv))
        {
            SelectEnv(preferredEnv);
            if (EnvironmentCombo.SelectedIndex < 0)
            {
                EnvironmentCombo.SelectedIndex = EnvironmentCombo.Items.Count > 0 ? 0 : -1;
            }
        }
        else
        {
            SelectEnv("prod");
            if (EnvironmentCombo.SelectedIndex < 0)
            {
                EnvironmentCombo.SelectedIndex = EnvironmentCombo.Items.Count > 0 ? 0 : -1;
            }
        }

        _ = RefreshAllAsync();
    }

    /// <summary>
    /// Falls back to prod when no environment is reported installed; only names found in EnvMap get
    /// an item, so the list can end up empty. Tag holds the bare name used for matching.
    /// </summary>
    private void PopulateEnvironmentCombo()
    {
        EnvironmentCombo.Items.Clear();
        IReadOnlyList<string> installed = _operations.GetInstalledEnvironments();
        if (installed.Count == 0)
        {
            installed = new[] { "prod" };
        }

        foreach (string env in installed)
        {
            if (GatewayOperationsService.EnvMap.TryGetValue(env, out var info))
            {
                EnvironmentCombo.Items.Add(new ComboBoxItem { Content = env + " - " + info.label, Tag = env });
            }
        }
    }

    /// <summary>
    /// Keeps the previous environment if it is still listed, else selects the first; an empty list
    /// returns before any selection is made.
    /// </summary>
    public void RefreshEnvironmentList()
    {
        string prev = _selectedEnv;
        PopulateEnvironmentCombo();
        if (EnvironmentCombo.Items.Count == 0)
        {
            return;
        }

        SelectEnv(prev);
        if (EnvironmentCombo.SelectedIndex < 0)
        {
            EnvironmentCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Matches Tag ignoring case; with no match the selection is left as it is, which after a
    /// repopulate means none, so callers check SelectedIndex.
    /// </summary>
    private void SelectEnv(string env)
    {
        var item = EnvironmentCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Tag?.ToString(), env, StringComparison.OrdinalIgnoreCase));
        if (item != null) EnvironmentCombo.SelectedItem = item;
    }

    private async void EnvironmentCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EnvironmentCombo.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        // Changing selection while busy updates _selectedEnv; the busy guard drops this refresh, and
        // the refresh or run going on refreshes again for the new selection when it ends.
        _selectedEnv = item.Tag?.ToString() ?? "prod";
        await RefreshAllAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAllAsync();
    }

    private async void RunNowButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy)
        {
            return;
        }

        SetBusy(true);
        CommandOutputTextBox.Clear();
        AppendCommandOutputLine("Iniciando execução manual no ambiente '" + _selectedEnv + "'...");
        App.SetTrayState(TrayGatewayState.Running, _selectedEnv + ": execução manual em andamento");
        try
        {
            // Each streamed line is posted to the UI thread, and the callback waits for that post
            // before returning.
            GatewayRunResult result = await _operations.RunManualStreamingAsync(_selectedEnv, async line =>
            {
                await Dispatcher.InvokeAsync(() => AppendCommandOutputLine(line));
            });

            AppendCommandOutputLine(string.Empty);
            AppendCommandOutputLine($"Finalizado: ExitCode={result.ExitCode} | Duração={result.Duration:g}");

            if (result.Success)
            {
                _manualFailureAt = null;
                _manualFailureSummary = null;
                App.SetTrayState(TrayGatewayState.Healthy, _selectedEnv + ": execução manual concluída");
            }
            else
            {
                // The summary pairs the local time, formatted yyyy-MM-dd HH:mm:ss, with the kind
                // of failure; it is shown now and kept for later refreshes.
                _manualFailureAt = DateTime.Now;
                _manualFailureSummary = $"{_manualFailureAt:yyyy-MM-dd HH:mm:ss} (falha na execução manual)";
                LastErrorText.Text = _manualFailureSummary;
                App.SetTrayState(TrayGatewayState.Error, _selectedEnv + ": falha na execução manual");
            }
        }
        catch (Exception ex)
        {
            _manualFailureAt = DateTime.Now;
            _manualFailureSummary = $"{_manualFailureAt:yyyy-MM-dd HH:mm:ss} (erro inesperado na execução manual)";
            LastErrorText.Text = _manualFailureSummary;
            App.SetTrayState(TrayGatewayState.Error, _selectedEnv + ": erro inesperado na execução manual");
            AppendCommandOutputLine("Falha inesperada ao executar integração manual: " + ex.Message);
        }
        finally
        {
            // Busy is cleared before refreshing because RefreshAllAsync returns at once while
            // _isBusy is set.
            SetBusy(false);
            await RefreshAllAsync();
            await App.RefreshTrayStateAsync();
        }
    }

    private async Task RefreshAllAsync()
    {
        if (_isBusy)
        {
            return;
        }

        // Captured before the first await so the check at the end can tell whether the selection
        // moved.
        string env = _selectedEnv;
        SetBusy(true);
        try
        {
            GatewayStatusSnapshot status = await _operations.GetStatusAsync(env);
            ServiceStatusText.Text = status.ServiceStatusText;
            LastSuccessText.Text = status.LastSuccessText;

            if (_manualFailureAt.HasValue)
            {
                LastErrorText.Text = _manualFailureSummary ?? status.LastErrorText;
            }
            else
            {
                LastErrorText.Text = status.LastErrorText;
            }

            IReadOnlyList<string> lines = await _operations.ReadRecentLogLinesAsync(status.InstanceName, 15);
            LogTextBox.Text = string.Join(Environment.NewLine, lines);

            // Raw status output fills the command box only when it is empty, so a manual run's
            // output is not replaced.
            if (string.IsNullOrWhiteSpace(CommandOutputTextBox.Text))
            {
                CommandOutputTextBox.Text = status.RawOutput;
            }
        }
        catch (Exception ex)
        {
            CommandOutputTextBox.Text = "Falha ao atualizar status: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }

        // The selection changed while this refresh ran, so what it showed belongs to the old one.
        if (env != _selectedEnv)
        {
            await RefreshAllAsync();
        }
    }

    private void SetBusy(bool isBusy)
    {
        _isBusy = isBusy;
        RefreshButton.IsEnabled = !isBusy;
        RunNowButton.IsEnabled = !isBusy;
        Cursor = isBusy ? System.Windows.Input.Cursors.Wait : null;
    }

    public string GetSelectedEnv() => _selectedEnv;

    /// <summary>
    /// A newline goes only between lines, so the first line has none before it and an empty line
    /// adds a blank separator; caret and scroll move to the end to keep the latest line visible.
    /// </summary>
    private void AppendCommandOutputLine(string line)
    {
        if (CommandOutputTextBox.Text.Length > 0)
        {
            CommandOutputTextBox.AppendText(Environment.NewLine);
        }

        CommandOutputTextBox.AppendText(line);
        CommandOutputTextBox.CaretIndex = CommandOutputTextBox.Text.Length;
        CommandOutputTextBox.ScrollToEnd();
    }
}
