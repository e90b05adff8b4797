// Stand-in for Topshelf: runs the service in the console until Ctrl+C.
using System;
using System.Threading;
using Topshelf.ServiceConfigurators;

namespace Topshelf.ServiceConfigurators
{
    public class ServiceConfigurator<T>
    {
        private Func<string, T> _factory;
        private Action<T> _started;
        private Action<T> _stopped;

        public void ConstructUsing(Func<string, T> factory)
        {
            _factory = factory;
        }

        public void WhenStarted(Action<T> started)
        {
            _started = started;
        }

        public void WhenStopped(Action<T> stopped)
        {
            _stopped = stopped;
        }

        internal void Run(string name)
        {
            var service = _factory(name);
            _started(service);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            _stopped(service);
        }
    }
}

namespace Topshelf
{
    public class HostConfigurator
    {
        internal Action<string> Run;
        internal string ServiceName;

        public void Service<T>(Action<ServiceConfigurator<T>> configure)
        {
            var configurator = new ServiceConfigurator<T>();
            configure(configurator);
            Run = configurator.Run;
        }

        public void SetServiceName(string name)
        {
            ServiceName = name;
        }

        // Only Windows' service manager reads these.
        public void RunAsLocalSystem()
        {
        }

        public void SetDescription(string description)
        {
        }

        public void SetDisplayName(string name)
        {
        }

        public void EnableShutdown()
        {
        }

        public void StartAutomatically()
        {
        }
    }

    public static class HostFactory
    {
        /// <summary>
        /// Ignores the command line and returns nothing, unlike Topshelf's HostFactory.Run, which
        /// parses commands such as install and uninstall and returns an exit code.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator();
            configure(configurator);
            configurator.Run(configurator.ServiceName);
        }
    }
}
