/*
 * Starts the setup program in one of three modes chosen on the command line: headless service
 * registration, a hidden window driven by a tray icon, or the interactive wizard. OnStartup parses
 * arguments into static properties and keeps a second interactive copy out with a machine-wide
 * named mutex. It relaunches itself elevated when the wizard lacks administrator rights, then
 * creates or hides the main window. The exit code lives in static state and is 2 unless headless
 * registration or a MarkSetup call records another. Pages reach the tray icon only through the
 * static tray helpers.
 */
using EvraVio.Setup.Core.Application;
using EvraVio.Setup.Windows.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace EvraVio.Setup.Windows;

public partial class App : Application
{
    /// <summary>
    /// Lets the static tray helpers reach this instance's tray host; it is set first in OnStartup
    /// and cleared in OnExit, so the helpers do nothing outside that span.
    /// </summary>
    private static App? _current;
    private static Mutex? _instanceMutex;
    private const int SW_RESTORE = 9;
    private static readonly Guid SingleInstanceGuid = new("A2F1E3B5-7C2D-4A8F-9E1C-5B7D3A9F2E4C");
    public static SetupSession Session { get; } = new();
    /// <summary>
    /// 2 means no outcome was recorded, e.g. an early shutdown or a window closed without a
    /// MarkSetup call; the Mark methods set 0 or 1.
    /// </summary>
    public static int WizardExitCode { get; private set; } = 2;
    private static bool _exitCodeSet = false;

    private TrayIconHost? _trayHost;
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr FindWindow(string? className, string? windowName);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    public static string? StartupEnvironment { get; private set; }
    public static string? StartupConfigPath { get; private set; }
    public static bool StartupRegisterServiceMode { get; private set; }
    public static bool StartupTrayMode { get; private set; }
    public static string? StartupInstance { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        _current = this;
        // Arguments are parsed first because the mode flags decide whether the mutex is taken,
        // elevation is requested and a window is shown.
        ParseArgs(e.Args);

        // Headless registration opens no window, so it runs even while another copy holds the
        // mutex. When the mutex is already held but no existing window can be found, startup
        // continues and a second copy runs.
        if (!StartupRegisterServiceMode && !TryAcquireSingleInstanceMutex())
        {
            if (TryBringExistingWindowToFront())
            {
                Shutdown(2);
                return;
            }
        }

        base.OnStartup(e);

        if (StartupRegisterServiceMode)
        {
            // A missing instance or config path is passed as an empty string; the returned code is
            // both the shutdown code and the recorded exit code.
            int code = WindowsServiceRegistration.RunHeadless(StartupInstance ?? string.Empty, StartupConfigPath ?? string.Empty);
            WizardExitCode = code;
            _exitCodeSet = true;
            Shutdown(code);
            return;
        }

        // The interactive wizard needs administrator rights for its service step. An elevated copy
        // takes over when it starts; otherwise this one goes on and that step reports the missing
        // rights.
        if (!StartupTrayMode && !IsRunningAsAdministrator() && TryRestartElevated(e.Args))
        {
            Shutdown();
            return;
        }

        EnsureMainWindowCreated();

        if (StartupTrayMode)
        {
            // The window is created but kept hidden and out of the taskbar, so the tray menu can
            // show it later without building it again.
            MainWindow!.Hide();
            MainWindow.ShowInTaskbar = false;
            InitializeTray();
            return;
        }

        MainWindow!.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _trayHost?.Dispose();
        _trayHost = null;
        _instanceMutex?.Dispose();
        _instanceMutex = null;
        _current = null;
        // With nothing recorded, e.g. the plain Shutdown() after an elevated relaunch, the process
        // ends with 2.
        Environment.ExitCode = _exitCodeSet ? WizardExitCode : 2;
        base.OnExit(e);
    }

    public static void MarkSetupSucceeded()
    {
        WizardExitCode = 0;
        _exitCodeSet = true;
    }
    public static void MarkSetupFailed()
    {
        WizardExitCode = 1;
        _exitCodeSet = true;
    }

    /// <summary>
    /// Flags that take a value consume the next argument only if one exists, so a trailing --env is
    /// ignored; unknown arguments are skipped and a repeated flag overwrites the earlier value.
    /// Example: --env " QA " --tray gives StartupEnvironment "qa" and StartupTrayMode true.
    /// </summary>
    private static void ParseArgs(IReadOnlyList<string> args)
    {
        for (int i = 0; i < args.Count; i++)
        {
            string arg = args[i];
            if (arg.Equals("--env", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count)
            {
                StartupEnvironment = args[++i].Trim().ToLowerInvariant();
                continue;
            }
            if (arg.Equals("--config", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count)
            {
                StartupConfigPath = args[++i].Trim();
                continue;
            }
            if (arg.Equals("--instance", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Count)
            {
                StartupInstance = args[++i].Trim();
                continue;
            }
            if (arg.Equals("--register-service", StringComparison.OrdinalIgnoreCase))
            {
                StartupRegisterServiceMode = true;
                continue;
            }
            if (arg.Equals("--tray", StringComparison.OrdinalIgnoreCase))
            {
                StartupTrayMode = true;
                continue;
            }
        }
    }

    /// <summary>
    /// Returns early when a window already exists, so the tray callbacks can call it before each
    /// use. In tray mode the app ends only on an explicit Shutdown and closing merely hides the
    /// window, so the tray icon outlives it.
    /// </summary>
    private void EnsureMainWindowCreated()
    {
        if (MainWindow != null)
        {
            return;
        }

        MainWindow window = new MainWindow();
        if (StartupTrayMode)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            window.Closing += (_, e) =>
            {
                e.Cancel = true;
                window.Hide();
                window.ShowInTaskbar = false;
            };
        }

        MainWindow = window;
    }

    /// <summary>
    /// The tray host asks the operations page for the current environment, or gets "prod" while no
    /// main window exists. Window actions go through Dispatcher.Invoke so they run on the UI thread
    /// whatever thread calls them; exit records success before shutting down with 0.
    /// </summary>
    private void InitializeTray()
    {
        GatewayOperationsService operations = new();
        _trayHost = new TrayIconHost(
            operations,
            getCurrentEnv: () => (MainWindow as MainWindow)?.GetCurrentEnvironmentForOperations() ?? "prod",
            openSetup: () => Dispatcher.Invoke(() =>
            {
                EnsureMainWindowCreated();
                MainWindow mainWindow = (MainWindow)MainWindow!;
                mainWindow.OpenSetup();
                mainWindow.ShowInTaskbar = true;
                mainWindow.Show();
                mainWindow.Activate();
            }),
            openOperations: () => Dispatcher.Invoke(() =>
            {
                EnsureMainWindowCreated();
                MainWindow mainWindow = (MainWindow)MainWindow!;
                mainWindow.OpenOperations();
                mainWindow.ShowInTaskbar = true;
                mainWindow.Show();
                mainWindow.Activate();
            }),
            exitApplication: () => Dispatcher.Invoke(() =>
            {
                MarkSetupSucceeded();
                Shutdown(0);
            }));

        _ = _trayHost.StartAsync();
    }

    public static bool IsRunningAsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Both tray helpers do nothing when no tray host exists, as in interactive and headless modes;
    /// the refresh then returns a completed task.
    /// </summary>
    internal static void SetTrayState(TrayGatewayState state, string? tooltip = null)
    {
        _current?._trayHost?.UpdateState(state, tooltip);
    }

    internal static Task RefreshTrayStateAsync()
    {
        return _current?._trayHost?.RefreshStateAsync() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Relaunches the same executable with the runas verb, which needs UseShellExecute, passing the
    /// original arguments one by one. It returns true only when a process came back; every failure,
    /// including a cancelled UAC prompt, shows a message and returns false so the caller continues
    /// unelevated.
    /// </summary>
    private static bool TryRestartElevated(IReadOnlyList<string> args)
    {
        try
        {
            string? exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                MessageBox.Show("Não foi possível localizar o executável do Setup Wizard para solicitar elevação.", "Elevação UAC", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            ProcessStartInfo startInfo = new()
            {
                FileName = exePath,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory
            };

            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using Process? process = Process.Start(startInfo);
            return process != null;
        }
        catch (Win32Exception win32Ex) when (win32Ex.NativeErrorCode == 1223)
        {
            MessageBox.Show("A elevação UAC foi cancelada. O configurador precisa de permissão de administrador para continuar.", "Elevação UAC", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Falha ao solicitar elevação UAC: " + ex.Message, "Elevação UAC", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Creating the mutex with initial ownership and reading createdNew tells whether another copy
    /// made it first; the Global prefix makes the name visible across sessions. The owning handle
    /// stays in _instanceMutex until OnExit so the name stays taken. Any exception counts as
    /// acquired, so startup goes on.
    /// </summary>
    private static bool TryAcquireSingleInstanceMutex()
    {
        try
        {
            string mutexName = $"Global\\EvraVio.Setup.Windows_{SingleInstanceGuid:N}";
            _instanceMutex = new Mutex(initiallyOwned: true, name: mutexName, out bool createdNew);
            if (createdNew)
            {
                return true;
            }

            _instanceMutex.Dispose();
            _instanceMutex = null;
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Searches first by the wizard's title, then for the first top-level window of class "Window".
    /// A hidden window is restored with SW_RESTORE first, and the result of SetForegroundWindow
    /// decides whether this copy exits.
    /// </summary>
    private static bool TryBringExistingWindowToFront()
    {
        try
        {
            IntPtr handle = FindWindow(null, "EvraVio — Setup");
            if (handle == IntPtr.Zero)
            {
                handle = FindWindow("Window", null);
            }

            if (handle == IntPtr.Zero)
            {
                return false;
            }

            if (!IsWindowVisible(handle))
            {
                ShowWindow(handle, SW_RESTORE);
            }

            return SetForegroundWindow(handle);
        }
        catch
        {
            return false;
        }
    }
}
