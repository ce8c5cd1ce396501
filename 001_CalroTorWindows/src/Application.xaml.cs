using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;

namespace CalroTor.Windows;

public partial class App : Application
{
    private static readonly Lazy<BrandConfiguration> BrandConfig = new(() =>
        BrandConfiguration.Load(Path.Combine(AppContext.BaseDirectory, "config.json")));
    internal static BrandConfiguration Brand => BrandConfig.Value;

    internal static string UserDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Brand.InstallationId);

    private Mutex? instanceLock;
    private EventWaitHandle? activateEvent;
    private RegisteredWaitHandle? activateWait;
    private bool ownsLock;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(async () => await OpenMainWindowAsync(e.Args)));
    }

    private async Task OpenMainWindowAsync(string[] arguments)
    {
        var chinese = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
        BrandConfiguration brand;
        try
        {
            brand = Brand;
        }
        catch (RemoteConfigurationException)
        {
            MessageBox.Show(chinese ? "无法读取客户端配置，请重新安装。" : "Couldn't read the app configuration. Reinstall the client.",
                chinese ? "Windows 客户端" : "Windows Client", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        using var identity = WindowsIdentity.GetCurrent();
        // Both names below depend on the SID, so without one there is nothing to lock on.
        if (identity.User?.Value is not { } sid)
        {
            Shutdown(1);
            return;
        }

        // A handoff start needs exactly three arguments: the flag, a token in "N" format and the
        // caller's own SID. It must also be elevated. Any mismatch exits with code 2.
        var handoff = arguments.Length > 0 && arguments[0] == "--calrotor-global-handoff";
        var handoffToken = Guid.Empty;
        var elevated = ConnectionManager.IsRunningElevated;
        if (handoff && (arguments.Length != 3 || !Guid.TryParseExact(arguments[1], "N", out handoffToken) ||
                        arguments[2] != sid || !elevated))
        {
            Shutdown(2);
            return;
        }

        if (elevated)
        {
            string? problem = null;
            if (CalroTor.Windows.MainWindow.GetInstalledExecutable() is null)
            {
                problem = chinese
                    ? "请从已安装的 " + brand.DisplayName + " 启动管理员模式。"
                    : $"Start administrator mode from the installed copy of {brand.DisplayName}.";
            }
            else if (!CalroTor.Windows.MainWindow.HasSafeElevatedUserState())
            {
                problem = chinese
                    ? "无法安全读取 " + brand.DisplayName + " 的本机用户数据。请以普通权限打开客户端。"
                    : $"Couldn't safely access {brand.DisplayName}'s local user data. Open the client normally.";
            }
            if (problem is not null)
            {
                MessageBox.Show(problem, brand.DisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(2);
                return;
            }
        }

        // The mutex name holds only the user SID, while the activation event also includes the
        // installation id.
        var mutexName = $@"Global\CalroTor.Desktop.{sid}";
        var activateName = $@"Global\{brand.InstallationId}.Desktop.{sid}.Activate";
        try
        {
            if (handoff)
            {
                // All named objects are opened before `ready` is set, so the signalling copy is
                // only told to let go once this process can take over.
                using var ready = EventWaitHandle.OpenExisting(CalroTor.Windows.MainWindow.HandoffEventName(handoffToken));
                instanceLock = Mutex.OpenExisting(mutexName);
                activateEvent = EventWaitHandle.OpenExisting(activateName);
                ready.Set();
                var elapsed = Stopwatch.StartNew();
                // Poll every 75 ms until the other copy releases the mutex or the handoff timeout
                // expires.
                while (!TryAcquireInstance() && elapsed.Elapsed < CalroTor.Windows.MainWindow.HandoffTimeout)
                    await Task.Delay(75);
                if (!ownsLock)
                {
                    Shutdown(2);
                    return;
                }
            }
            else
            {
                instanceLock = new Mutex(false, mutexName);
                if (!TryAcquireInstance())
                {
                    // The lock is held elsewhere, so wake that copy's window instead. If its event
                    // can't be opened, ask the user to quit it.
                    if (EventWaitHandle.TryOpenExisting(activateName, out var running))
                    {
                        using (running)
                            running.Set();
                    }
                    else
                        MessageBox.Show(chinese
                            ? "请先从系统托盘退出正在运行的客户端，再打开 " + brand.DisplayName + "。"
                            : "Quit the running client from the notification area before opening " + brand.DisplayName + ".",
                            brand.DisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                    Shutdown();
                    return;
                }
                // An auto-reset event makes each signal wake the callback once.
                activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, activateName);
            }
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
                                                 or WaitHandleCannotBeOpenedException or IOException)
        {
            // Only a normal start explains the failure. A failed handoff exits silently with code
            // 2.
            if (!handoff && exception is UnauthorizedAccessException)
                MessageBox.Show(chinese
                    ? "无法切换到已打开的客户端。请从任务栏打开原窗口。"
                    : "Couldn't activate the running client window. Open it from the taskbar.",
                    brand.DisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(handoff ? 2 : 1);
            return;
        }

        var window = new MainWindow(handoff);
        MainWindow = window;
        // The wait callback runs on a thread-pool thread, so the window is shown through the
        // dispatcher. Passing false keeps the wait registered for every later activation.
        activateWait = ThreadPool.RegisterWaitForSingleObject(activateEvent, (_, _) =>
            Dispatcher.InvokeAsync(window.ShowMainWindow), null, Timeout.Infinite, false);
        window.Show();
    }

    private bool TryAcquireInstance()
    {
        try
        {
            ownsLock = instanceLock!.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // A crash released the mutex; this process now owns instance state.
            ownsLock = true;
        }
        return ownsLock;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Unregister before disposing the event the wait is bound to.
        activateWait?.Unregister(null);
        activateEvent?.Dispose();
        // ReleaseMutex throws unless this process owns the mutex.
        if (ownsLock) instanceLock?.ReleaseMutex();
        instanceLock?.Dispose();
        base.OnExit(e);
    }
}
