/*
 * Runs the program as a Windows service through Topshelf: a Nancy self-host for the configured URL
 * is built once and given to BrameroService, whose Start and Stop Topshelf calls, and Topshelf's
 * exit code becomes the process exit code.
 */
using Nancy.Hosting.Self;
using System;
using Topshelf;

namespace EvmeZa
{
    class Program
    {
        
        static void Main(string[] args)
        {
            //creating nancyhost 
            var nancyHost = new NancyHost(new Uri(Resource.Url));
                
            Topshelf.Runtime.HostLogger.UseLogger(new NLogLogger.NLogLogWriterFactory());
            //starting our service
            var rc = HostFactory.Run(x =>
            {
                x.Service<BrameroService>(s =>
                    {
                        s.ConstructUsing(tp => new BrameroService(nancyHost));
                        s.WhenStarted(tp => tp.Start());
                        s.WhenStopped(tp => tp.Stop());
                    });

                    x.SetServiceName(Resource.ServiceName);
                    x.SetDescription(Resource.ServiceDescription);  
                    x.RunAsLocalSystem();
                    x.EnablePauseAndContinue();
                    x.StartAutomaticallyDelayed();
                    x.EnableServiceRecovery(r =>
                    {
                        // Topshelf restarts the service one minute after a crash, only on crashes,
                        // with a failure-count reset period of zero days.
                        r.RestartService(1);
                        r.OnCrashOnly();
                        r.SetResetPeriod(0);
                    });


            });

            // HostFactory.Run returns a TopshelfExitCode enum, and converting it to its own type
            // code gives its underlying integer.
            var exitCode = (int)Convert.ChangeType(rc, rc.GetTypeCode());
            Environment.ExitCode = exitCode;
        }
    }
}
