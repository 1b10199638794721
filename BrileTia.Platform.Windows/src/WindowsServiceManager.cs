/*
 * Queries, stops and starts Windows services through ServiceController and maps the library's
 * enums to the core abstractions. Each call opens its own controller, and a missing service or an
 * access failure turns into null or false instead of an exception. Stop and Start treat a service
 * already in the target state as success. On timeout they re-read the status and still succeed
 * while the service is moving toward the target.
 */
using System.ComponentModel;
using System.ServiceProcess;
using BrileTia.Core.Abstractions;

namespace BrileTia.Platform.Windows;

public sealed class WindowsServiceManager : IServiceManager
{
    public ServiceInfo? Query(string serviceName)
    {
        try
        {
            // An unknown service name surfaces as InvalidOperationException when the status is
            // read, and it maps to null.
            using var controller = new ServiceController(serviceName);
            return new ServiceInfo(
                serviceName,
                Map(controller.Status),
                Map(controller.StartType),
                controller.CanStop);
        }
        catch (InvalidOperationException) { return null; }
        catch (Win32Exception) { return null; }
    }

    public bool Stop(string serviceName, TimeSpan timeout)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            // A service that is already stopped counts as success without any control being sent.
            if (controller.Status == ServiceControllerStatus.Stopped) return true;
            // A service already stopping accepts no controls; it is waited for below.
            if (!controller.CanStop && controller.Status != ServiceControllerStatus.StopPending) return false;
            if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop(stopDependentServices: false); // a dependent may have begun stopping
            // The timeout bounds only this wait; a service still StopPending when it expires is
            // reported as success.
            try { controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout); }
            catch (System.ServiceProcess.TimeoutException)
            {
                controller.Refresh();
                return controller.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending;
            }
            return true;
        }
        catch (InvalidOperationException) { return false; }
        catch (Win32Exception) { return false; }
    }

    public bool Start(string serviceName, TimeSpan timeout)
    {
        try
        {
            using var controller = new ServiceController(serviceName);
            if (controller.Status == ServiceControllerStatus.Running) return true;
            // SCM refuses Start during StopPending.
            if (controller.Status == ServiceControllerStatus.StopPending)
                controller.WaitForStatus(ServiceControllerStatus.Stopped, StopBeforeStart);
            // A service already starting is not sent Start again; it is only waited for.
            if (controller.Status != ServiceControllerStatus.StartPending) controller.Start();
            try { controller.WaitForStatus(ServiceControllerStatus.Running, timeout); }
            catch (System.ServiceProcess.TimeoutException)
            {
                controller.Refresh();
                // On timeout StartPending counts as success, so callers can get true before the
                // service is running.
                return controller.Status is ServiceControllerStatus.StartPending or ServiceControllerStatus.Running;
            }
            return true;
        }
        catch (InvalidOperationException) { return false; }
        catch (Win32Exception) { return false; }
        catch (System.ServiceProcess.TimeoutException) { return false; }
    }

    /// <summary>
    /// Upper bound for waiting out StopPending before Start is called.
    /// </summary>
    private static readonly TimeSpan StopBeforeStart = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Any status outside the seven listed maps to Unknown.
    /// </summary>
    private static ServiceRunState Map(ServiceControllerStatus s) => s switch
    {
        ServiceControllerStatus.Stopped => ServiceRunState.Stopped,
        ServiceControllerStatus.StartPending => ServiceRunState.StartPending,
        ServiceControllerStatus.StopPending => ServiceRunState.StopPending,
        ServiceControllerStatus.Running => ServiceRunState.Running,
        ServiceControllerStatus.ContinuePending => ServiceRunState.ContinuePending,
        ServiceControllerStatus.PausePending => ServiceRunState.PausePending,
        ServiceControllerStatus.Paused => ServiceRunState.Paused,
        _ => ServiceRunState.Unknown,
    };

    /// <summary>
    /// Start types not listed map to Unknown.
    /// </summary>
    private static BrileTia.Core.Abstractions.ServiceStartMode Map(System.ServiceProcess.ServiceStartMode m) => m switch
    {
        System.ServiceProcess.ServiceStartMode.Boot => BrileTia.Core.Abstractions.ServiceStartMode.Boot,
        System.ServiceProcess.ServiceStartMode.System => BrileTia.Core.Abstractions.ServiceStartMode.System,
        System.ServiceProcess.ServiceStartMode.Automatic => BrileTia.Core.Abstractions.ServiceStartMode.Automatic,
        System.ServiceProcess.ServiceStartMode.Manual => BrileTia.Core.Abstractions.ServiceStartMode.Manual,
        System.ServiceProcess.ServiceStartMode.Disabled => BrileTia.Core.Abstractions.ServiceStartMode.Disabled,
        _ => BrileTia.Core.Abstractions.ServiceStartMode.Unknown,
    };
}
