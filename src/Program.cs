/*
 * Starts the program either as a one-shot command-line run or as a Topshelf-hosted Windows
 * service. Main first hooks fatal logging for unhandled exceptions and switches the current
 * directory to an XmltvEnhancer folder under the common application data path, and only then reads
 * Settings.Instance. A first argument of "climode" runs XmltvEnhancer.Enhance once on the given
 * input and output paths. Any other start hands control to Topshelf, which starts and stops the
 * shared EnhancerService instance.
 */
using System;
using System.IO;
using System.Runtime;
using NLog;
using Topshelf;
using Topshelf.ServiceConfigurators;
using XmltvEnhancer.Scheduler;
using ServiceConfigurator = Topshelf.ServiceConfigurators.ServiceConfigurator<XmltvEnhancer.EnhancerService>;

namespace XmltvEnhancer
{
    internal class Program
    {
        static void Main()
        {

            AppDomain.CurrentDomain.UnhandledException += UnhandledException;

            var workingdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XmltvEnhancer");
            if (!Directory.Exists(workingdir))
            {
                Directory.CreateDirectory(workingdir);
            }
             // From here on, relative paths used by the process resolve inside this folder, which
             // is created on the first run.
             Directory.SetCurrentDirectory(workingdir);

            var settings = Settings.Instance;

            var args = Environment.GetCommandLineArgs();

            // GetCommandLineArgs puts the executable path at index 0, so args[1] is the first real
            // argument, and the match against "climode" is case-sensitive.
            if (args.Length > 1 && args[1].Equals("climode"))
            {
                _logger.Info("Xmltv Enhancer started in CLI mode");
                // Only a warning is logged; with fewer than four arguments the args[2] or args[3]
                // access below throws in the try block and is logged.
                if (args.Length < 4)
                {
                    _logger.Warn("Not enough arguments for climode. climode [input] [output]");
                }
                var enhancer = new XmltvEnhancer();
                try
                {
                    enhancer.Enhance(args[2], args[3]);
                }
                catch(Exception ex)
                {
                    _logger.Error("Error: {0}",ex.Message);
                }
                _logger.Info("CLI Mode exited.");
            }
            else
            {
                HostFactory.Run(x =>
                {
                    x.Service<EnhancerService>(s =>
                    {
                        // Topshelf is handed the singleton rather than a new object, so the hosted
                        // service and any other code using EnhancerService.Instance share one
                        // state.
                        s.ConstructUsing(name => EnhancerService.Instance);
                        s.WhenStarted(tc => tc.Start());
                        s.WhenStopped(tc => tc.Stop());
                    });
                    x.RunAsLocalSystem();

                    x.SetDescription("Xmltv Enhancer");        
                    x.SetDisplayName("XmltvEnhancer");                       
                    x.SetServiceName("XmltvEnhancer");
                    x.EnableShutdown();
                    x.StartAutomatically();                                       

                });
        }
    }

        private static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The message is empty; all the detail comes from the exception object that is passed
            // along.
            _logger.FatalException("", (Exception)e.ExceptionObject);
        }

      
        private static Logger _logger = LogManager.GetCurrentClassLogger();
    }

   
}
