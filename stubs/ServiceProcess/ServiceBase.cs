// Stand-in for Windows' service manager: a plain System.ServiceProcess.ServiceBase that the
// program compiles on systems without it (on Windows the real package is used). Run starts the
// service and turns signals into what the service manager would send: SIGTSTP pause, SIGCONT
// continue, SIGTERM and SIGINT stop.
// Compiled only off Windows, so the signals that Windows lacks are always there.
#pragma warning disable CA1416
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace System.ServiceProcess;

public class ServiceBase : Component
{
    private readonly ManualResetEventSlim _stopped = new(false);
    private int _stopRequested;

    public string ServiceName { get; set; } = string.Empty;

    public bool CanStop { get; set; }

    public bool CanPauseAndContinue { get; set; }

    public bool AutoLog { get; set; }

    protected virtual void OnStart(string[] args)
    {
    }

    protected virtual void OnStop()
    {
    }

    protected virtual void OnPause()
    {
    }

    protected virtual void OnContinue()
    {
    }

    /// <summary>
    /// Calls OnStop once, however often it is asked, and lets Run return.
    /// </summary>
    public void Stop()
    {
        if (Interlocked.Exchange(ref _stopRequested, 1) == 1)
        {
            return;
        }

        try
        {
            OnStop();
        }
        finally
        {
            _stopped.Set();
        }
    }

    /// <summary>
    /// Starts the service and returns once it has stopped. The process itself is never suspended
    /// or ended by the signals it handles.
    /// </summary>
    public static void Run(ServiceBase service)
    {
        ArgumentNullException.ThrowIfNull(service);

        using var pause = PosixSignalRegistration.Create(PosixSignal.SIGTSTP, context =>
        {
            context.Cancel = true;
            if (service.CanPauseAndContinue)
            {
                service.OnPause();
            }
        });
        using var resume = PosixSignalRegistration.Create(PosixSignal.SIGCONT, context =>
        {
            context.Cancel = true;
            if (service.CanPauseAndContinue)
            {
                service.OnContinue();
            }
        });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, RequestStop);
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, RequestStop);

        service.OnStart([]);
        service._stopped.Wait();

        void RequestStop(PosixSignalContext context)
        {
            context.Cancel = true;
            // Stop waits for the cycle, so it runs apart from the signal's own thread.
            _ = Task.Run(service.Stop);
        }
    }
}
