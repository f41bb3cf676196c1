using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;

namespace BrariVo;

/// <summary>
/// --service: the Windows service around the index. It runs from the service's copy of the program,
/// keeps every NTFS drive's index (IndexEngine) while it runs, and starts the tray icon in each session a
/// user signs in to.
/// </summary>
public static class IndexServiceHost
{
    public static int Run()
    {
        using var host = new Host();
        ServiceBase.Run(host);
        return host.ExitCode;
    }

    private sealed class Host : ServiceBase
    {
        private IndexEngine? engine;

        public Host()
        {
            ServiceName = IndexClient.ServiceName;
            CanStop = true;
            CanShutdown = true;
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            engine = new IndexEngine(AppContext.BaseDirectory);
            engine.Start();
            // Copies an install moved aside are deleted once this one has run for a while.
            engine.CleanUpLater();
            try { engine.LaunchTrays(); }
            catch (Win32Exception e) { EventLog.WriteEntry("The tray icons could not be started: " + e.Message, EventLogEntryType.Warning); }
        }

        protected override void OnSessionChange(SessionChangeDescription change)
        {
            if (change.Reason == SessionChangeReason.SessionLogon) engine?.LaunchTray((uint)change.SessionId);
        }

        protected override void OnStop()
        {
            engine?.Dispose();
            engine = null;
        }

        protected override void OnShutdown() => OnStop();
    }
}
