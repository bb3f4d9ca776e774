// Stand-in for Topshelf and Topshelf.NLog (not served by the package registry here), written from
// Program.cs's calls only. It runs the service in the console: construct, WhenStarted, wait for
// Ctrl+C, WhenStopped. What only configures a Windows service is recorded in the log.
using System;
using System.Threading;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        StartServiceFailed = 1067,
    }

    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            return host.RunInConsole();
        }
    }

    public class HostConfigurator
    {
        private Func<TopshelfExitCode> run;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            run = service.Run;
        }

        public void SetServiceName(string name) { Runtime.HostLogger.Write("Service name: " + name); }
        public void SetDescription(string description) { Runtime.HostLogger.Write("Description: " + description); }
        public void RunAsLocalSystem() { Runtime.HostLogger.Write("Run as: LocalSystem"); }
        public void EnablePauseAndContinue() { Runtime.HostLogger.Write("Pause and continue: enabled"); }
        public void StartAutomaticallyDelayed() { Runtime.HostLogger.Write("Start mode: automatic (delayed)"); }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            configure(new ServiceRecoveryConfigurator());
        }

        internal TopshelfExitCode RunInConsole()
        {
            return run();
        }
    }

    public class HostSettings
    {
    }

    public class ServiceConfigurator<T> where T : class
    {
        private Func<HostSettings, T> construct;
        private Action<T> start;
        private Action<T> stop;

        public void ConstructUsing(Func<HostSettings, T> factory) { construct = factory; }
        public void WhenStarted(Action<T> action) { start = action; }
        public void WhenStopped(Action<T> action) { stop = action; }

        internal TopshelfExitCode Run()
        {
            // Here the factory always gets an empty HostSettings, unlike Topshelf, whose host
            // settings carry the service and instance names.
            T service = construct(new HostSettings());
            try
            {
                start(service);
            }
            catch (Exception ex)
            {
                Runtime.HostLogger.Write("The service failed to start: " + ex.Message);
                return TopshelfExitCode.StartServiceFailed;
            }
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            Runtime.HostLogger.Write("The service is now running, press Control+C to exit.");
            stopped.WaitOne();
            stop(service);
            Runtime.HostLogger.Write("The service has stopped.");
            return TopshelfExitCode.Ok;
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public void RestartService(int delayInMinutes) { Runtime.HostLogger.Write("Recovery: restart after " + delayInMinutes + " minute(s)"); }
        public void OnCrashOnly() { Runtime.HostLogger.Write("Recovery: on crash only"); }
        public void SetResetPeriod(int days) { Runtime.HostLogger.Write("Recovery: reset period " + days + " day(s)"); }
    }
}

namespace Topshelf.Runtime
{
    public static class HostLogger
    {
        private static NLogLogger.NLogLogWriterFactory factory;

        public static void UseLogger(NLogLogger.NLogLogWriterFactory writerFactory)
        {
            factory = writerFactory;
        }

        internal static void Write(string message)
        {
            Console.WriteLine(message);
            factory?.Info(message);
        }
    }
}

namespace NLogLogger
{
    /// <summary>Writes the host's messages through NLog.</summary>
    public class NLogLogWriterFactory
    {
        private readonly NLog.Logger logger = NLog.LogManager.GetLogger("Topshelf");

        internal void Info(string message)
        {
            logger.Info(message);
        }
    }
}
