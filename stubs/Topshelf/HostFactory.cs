// STAND-IN for Topshelf, which NuGet does not serve here: only what MeldeTor's Program.cs calls. It
// runs the service in the console: builds it with the factory, starts it, waits for Ctrl+C or
// SIGTERM, then stops it. Installing a Windows service is not part of it.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Unlike Topshelf's Run, which returns a TopshelfExitCode and reads install, uninstall and
        /// other verbs from the command line, this one returns nothing and always runs the service
        /// in the console.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            HostConfigurator host = new HostConfigurator();
            configure(host);
            host.Runner.Run(host.ServiceName);
        }
    }

    public class HostConfigurator
    {
        internal IServiceRunner Runner;
        internal string ServiceName = "";
        internal string DisplayName = "";
        internal string Description = "";

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            ServiceConfigurator<T> service = new ServiceConfigurator<T>();
            configure(service);
            Runner = service;
        }

        public void SetDescription(string description)
        {
            Description = description;
        }

        public void SetDisplayName(string name)
        {
            DisplayName = name;
        }

        public void SetServiceName(string name)
        {
            ServiceName = name;
        }
    }

    internal interface IServiceRunner
    {
        void Run(string serviceName);
    }

    public class ServiceConfigurator<T> : IServiceRunner where T : class
    {
        private Func<T> factory;
        private Action<T> start;
        private Action<T> stop;

        public void ConstructUsing(Func<T> factory)
        {
            this.factory = factory;
        }

        public void WhenStarted(Action<T> start)
        {
            this.start = start;
        }

        public void WhenStopped(Action<T> stop)
        {
            this.stop = stop;
        }

        void IServiceRunner.Run(string serviceName)
        {
            T service = factory();
            start(service);
            Console.WriteLine("The " + serviceName + " service is now running, press Control+C to exit.");

            ManualResetEventSlim stopping = new ManualResetEventSlim();
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopping.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopping.Set(); }))
            {
                stopping.Wait();
            }
            stop(service);
            Console.WriteLine("The " + serviceName + " service has stopped.");
        }
    }
}
