/*
 * Shows a notification-area icon whose badge reflects the gateway service's state for the current
 * environment, and offers a context menu to open windows, run a manual integration, refresh or
 * exit. After StartAsync the state is refreshed once and then every 30 seconds by a UI timer.
 * RefreshStateAsync and RunManualFromTrayAsync share one semaphore taken with a zero timeout, so
 * at most one of them runs at a time: a refresh that finds it busy is skipped, while a manual run
 * shows a warning balloon. Both report through UpdateState, which picks one of five icons built at
 * construction and shortens the tooltip. Dispose releases the timer, semaphore, tray icon and all
 * five icons.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EvraVio.Setup.Windows.Services;

namespace EvraVio.Setup.Windows.Infrastructure;

internal sealed class TrayIconHost : IDisposable
{
    private readonly GatewayOperationsService _operations;
    /// <summary>
    /// Called on every refresh and manual run, so a change of environment is picked up without
    /// rebuilding the host.
    /// </summary>
    private readonly Func<string> _getCurrentEnv;
    private readonly Action _openSetup;
    private readonly Action _openOperations;
    private readonly Action _exitApplication;
    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// The unknown and stopped icons use the same gray badge, so only the tooltip tells these two
    /// states apart.
    /// </summary>
    private readonly Icon _iconUnknown;
    private readonly Icon _iconHealthy;
    private readonly Icon _iconRunning;
    private readonly Icon _iconError;
    private readonly Icon _iconStopped;
    private readonly System.Windows.Forms.Timer _refreshTimer;
    /// <summary>
    /// Single-slot lock shared by refresh and manual run; both call WaitAsync(0), so neither one
    /// ever queues behind the other.
    /// </summary>
    private readonly SemaphoreSlim _stateLock = new(1, 1);
    private bool _disposed;
    /// <summary>
    /// MinValue marks that no refresh has succeeded yet; BuildTooltip shows "agora" in that case.
    /// </summary>
    private DateTime _lastRefreshUtc = DateTime.MinValue;

    public TrayIconHost(
        GatewayOperationsService operations,
        Func<string> getCurrentEnv,
        Action openSetup,
        Action openOperations,
        Action exitApplication)
    {
        _operations = operations;
        _getCurrentEnv = getCurrentEnv;
        _openSetup = openSetup;
        _openOperations = openOperations;
        _exitApplication = exitApplication;

        _iconUnknown = CreateStatusIcon(Color.DimGray);
        _iconHealthy = CreateStatusIcon(Color.ForestGreen);
        _iconRunning = CreateRunningStatusIcon();
        _iconError = CreateStatusIcon(Color.Firebrick);
        _iconStopped = CreateStatusIcon(Color.DimGray);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir Configurador", null, (_, _) => _openSetup());
        menu.Items.Add("Abrir Operações", null, (_, _) => _openOperations());
        // Async event-handler lambda; RunManualFromTrayAsync catches its own exceptions and always
        // releases the lock in finally.
        menu.Items.Add("Executar Integração Agora", null, async (_, _) => await RunManualFromTrayAsync());
        menu.Items.Add("Atualizar Status", null, async (_, _) => await RefreshStateAsync());
        menu.Items.Add("-");
        menu.Items.Add("Sair", null, (_, _) => _exitApplication());

        _notifyIcon = new NotifyIcon
        {
            Icon = _iconUnknown,
            Visible = true,
            Text = "EvraVio Setup",
            ContextMenuStrip = menu
        };

        _notifyIcon.DoubleClick += (_, _) => _openOperations();

        // A Windows Forms timer raises Tick on the UI thread, so the refreshes it triggers update
        // the NotifyIcon on the thread that created it.
        _refreshTimer = new System.Windows.Forms.Timer
        {
            Interval = 30_000,
            Enabled = false
        };
        _refreshTimer.Tick += async (_, _) => await RefreshStateAsync();
    }

    public async Task StartAsync()
    {
        // The first refresh is awaited before the timer starts, so the first tick comes about 30
        // seconds after the initial state is shown.
        await RefreshStateAsync();
        _refreshTimer.Start();
    }

    public async Task RefreshStateAsync()
    {
        // Skips when the lock is held, for example during a manual run, so a routine refresh does
        // not overwrite the Running icon.
        if (!await _stateLock.WaitAsync(0))
            return;

        try
        {
            var env = _getCurrentEnv();
            var status = await _operations.GetStatusAsync(env);
            // A stopped service maps to Stopped even when its last run had an error; Error needs a
            // running service. Refresh never produces the Running state.
            var state = !status.IsServiceRunning
                ? TrayGatewayState.Stopped
                : status.LastRunHadError
                    ? TrayGatewayState.Error
                    : TrayGatewayState.Healthy;

            // Stamped after BuildTooltip, so the tooltip shows the time since the previous
            // successful refresh, and "agora" on the first one.
            var tooltip = BuildTooltip(status.InstanceName, state, status.ServiceStatusText);
            _lastRefreshUtc = DateTime.UtcNow;
            UpdateState(state, tooltip);
        }
        catch
        {
            // Any exception, including one from the environment delegate, shows Error, and
            // _lastRefreshUtc keeps its previous value.
            UpdateState(TrayGatewayState.Error, "EvraVio: falha ao atualizar status.");
        }
        finally
        {
            _stateLock.Release();
        }
    }

    private async Task RunManualFromTrayAsync()
    {
        if (!await _stateLock.WaitAsync(0))
        {
            // Unlike a refresh, a manual run tells the user why nothing happened.
            _notifyIcon.ShowBalloonTip(2500, "EvraVio", "Uma operação já está em andamento.", ToolTipIcon.Warning);
            return;
        }

        // Set before the await so the yellow running badge shows while the integration runs.
        UpdateState(TrayGatewayState.Running, "Executando integração manual...");

        try
        {
            var result = await _operations.RunManualAsync(_getCurrentEnv());
            if (result.Success)
            {
                // This tooltip stays until the next timer refresh replaces it.
                UpdateState(TrayGatewayState.Healthy, "Execução manual concluída com sucesso.");
                _notifyIcon.ShowBalloonTip(3000, "EvraVio", "Integração manual concluída com sucesso.", ToolTipIcon.Info);
            }
            else
            {
                UpdateState(TrayGatewayState.Error, "Execução manual com erro.");
                _notifyIcon.ShowBalloonTip(5000, "EvraVio", "Falha na integração manual. Abra Operações para detalhes.", ToolTipIcon.Error);
            }
        }
        catch (Exception ex)
        {
            UpdateState(TrayGatewayState.Error, "Execução manual com falha inesperada.");
            _notifyIcon.ShowBalloonTip(5000, "EvraVio", $"Erro inesperado: {ex.Message}", ToolTipIcon.Error);
        }
        finally
        {
            _stateLock.Release();
        }
    }

    /// <summary>
    /// A null or whitespace tooltip changes only the icon and keeps the previous text.
    /// </summary>
    public void UpdateState(TrayGatewayState state, string? tooltip = null)
    {
        _notifyIcon.Icon = state switch
        {
            TrayGatewayState.Healthy => _iconHealthy,
            TrayGatewayState.Running => _iconRunning,
            TrayGatewayState.Error => _iconError,
            TrayGatewayState.Stopped => _iconStopped,
            _ => _iconUnknown
        };

        if (!string.IsNullOrWhiteSpace(tooltip))
        {
            // Keeps at most 63 characters; an 80-character tooltip loses its last 17.
            _notifyIcon.Text = tooltip.Length > 63 ? tooltip[..63] : tooltip;
        }
    }

    public void Dispose()
    {
        // Makes repeated Dispose calls harmless, so the icons are not disposed twice.
        if (_disposed)
            return;

        _disposed = true;
        // The timer is stopped first so no tick starts a refresh during teardown.
        _refreshTimer.Stop();
        _refreshTimer.Dispose();
        _stateLock.Dispose();

        // Hidden before disposal so the shell takes the icon out of the notification area.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _iconUnknown.Dispose();
        _iconHealthy.Dispose();
        _iconRunning.Dispose();
        _iconError.Dispose();
        _iconStopped.Dispose();
    }

    /// <summary>
    /// Scales the base image to 16x16 and draws an 8x8 colored disc with a white outline in the
    /// top-right quadrant (x 8 to 16, y 0 to 8).
    /// </summary>
    private static Icon CreateStatusIcon(Color badgeColor)
    {
        using var src = LoadBaseTrayBitmap();
        using var bmp = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawImage(src, 0, 0, 16, 16);

            using var ring = new Pen(Color.White, 1.3f);
            using var fill = new SolidBrush(badgeColor);
            g.FillEllipse(fill, 8, 0, 8, 8);
            g.DrawEllipse(ring, 8, 0, 8, 8);
        }

        // The Icon from FromHandle does not own this handle, so DestroyIcon in finally frees it;
        // the caller gets the clone.
        var hIcon = bmp.GetHicon();
        try
        {
            using var ico = Icon.FromHandle(hIcon);
            return (Icon)ico.Clone();
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }

    /// <summary>
    /// Uses the icon associated with the running executable; a missing path, a null icon or any
    /// exception falls back to the drawn disc. The caller disposes the returned bitmap.
    /// </summary>
    private static Bitmap LoadBaseTrayBitmap()
    {
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
            {
                using var appIcon = Icon.ExtractAssociatedIcon(processPath);
                if (appIcon != null)
                    return appIcon.ToBitmap();
            }
        }
        catch
        {
            // fallback below
        }

        // Fallback base image: a steel-blue disc inset by one pixel on a transparent 16x16 canvas.
        var fallback = new Bitmap(16, 16);
        using var g = Graphics.FromImage(fallback);
        g.Clear(Color.Transparent);
        using var brush = new SolidBrush(Color.SteelBlue);
        g.FillEllipse(brush, 1, 1, 14, 14);
        return fallback;
    }

    /// <summary>
    /// Same composition as CreateStatusIcon, but with a larger 9x9 disc starting at x 7 and a
    /// circular arrow drawn on it.
    /// </summary>
    private static Icon CreateRunningStatusIcon()
    {
        using var src = LoadBaseTrayBitmap();
        using var bmp = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawImage(src, 0, 0, 16, 16);

            // Running badge: a yellow disc with a black circular arrow in the top-right corner.
            using var yellow = new SolidBrush(Color.FromArgb(245, 201, 53));
            using var ring = new Pen(Color.White, 1.1f);
            using var darkArrow = new Pen(Color.Black, 1.0f);
            g.FillEllipse(yellow, 7, 0, 9, 9);
            g.DrawEllipse(ring, 7, 0, 9, 9);
            // GDI+ angles run clockwise from the x axis; the two arcs together cover 35 to 330
            // degrees and leave a gap on the right.
            g.DrawArc(darkArrow, 8, 1, 7, 7, 35, 220);
            g.DrawArc(darkArrow, 8, 1, 7, 7, 210, 120);

            // The arrowhead sits near the 330-degree end of the second arc, about (14.5, 2.8) on a
            // circle centred at (11.5, 4.5).
            var ah1 = new PointF(14.1f, 3.0f);
            var ah2 = new PointF(13.2f, 2.5f);
            var ah3 = new PointF(13.8f, 3.9f);
            g.FillPolygon(Brushes.Black, new[] { ah1, ah2, ah3 });
        }

        var hIcon = bmp.GetHicon();
        try
        {
            using var ico = Icon.FromHandle(hIcon);
            return (Icon)ico.Clone();
        }
        finally
        {
            DestroyIcon(hIcon);
        }
    }

    /// <summary>
    /// Builds text such as "name [OK] status | upd 2m". The minutes are whole and truncated, so a
    /// previous refresh 150 seconds ago shows 2m, and Math.Max turns a negative gap after a clock
    /// change into 0.
    /// </summary>
    private string BuildTooltip(string instanceName, TrayGatewayState state, string serviceStatus)
    {
        var badge = state switch
        {
            TrayGatewayState.Healthy => "OK",
            TrayGatewayState.Running => "EXEC",
            TrayGatewayState.Error => "ERRO",
            TrayGatewayState.Stopped => "STOP",
            _ => "N/A"
        };

        var delta = _lastRefreshUtc == DateTime.MinValue
            ? "agora"
            : $"{Math.Max(0, (int)(DateTime.UtcNow - _lastRefreshUtc).TotalMinutes)}m";

        return $"{instanceName} [{badge}] {serviceStatus} | upd {delta}";
    }

    /// <summary>
    /// Frees the unmanaged icon handle created by Bitmap.GetHicon.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
