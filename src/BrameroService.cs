using Nancy.Hosting.Self;

namespace EvmeZa
{
    /// <summary>
    /// The service Topshelf runs: it starts and stops the NancyHost it is handed.
    /// </summary>
    public class BrameroService
    {
        private readonly NancyHost nancyHost;

        public BrameroService(NancyHost nancyHost)
        {
            this.nancyHost = nancyHost;
        }

        public void Start()
        {
            nancyHost.Start();
        }

        public void Stop()
        {
            nancyHost.Stop();
        }
    }
}
