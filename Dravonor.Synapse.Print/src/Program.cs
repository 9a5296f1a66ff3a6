/*
 * Entry point: sets up event-log and file logging, turns the first argument into a print request,
 * downloads the archive and prints its images. Any failure is logged with the raw argument, and
 * the process ends without printing.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using Dravonor.Synapse.Print.Helpers;
using Dravonor.Synapse.Print.Interfaces;
using Dravonor.Synapse.Print.Models;

namespace Dravonor.Synapse.Print
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Allows TLS 1.0, 1.1 and 1.2 for the HTTP calls made later.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                
                // Runs before the argument check, so even a missing argument gets logged.
                InitializeSettings();
                if (args.Length == 0)
                    throw new Exception("entrypoint arguments are empty");

                var printDataRequest = new PrintDataRequest(args[0]);
                var printingImagesRepository = new PrintingImagesRepository(new ViewerServiceClient(new HttpClientHandler()), printDataRequest);

                var printService = new ImagePrintingService(printingImagesRepository);
                // Wait keeps Main from returning before PrintAsync finishes.
                printService.PrintAsync().Wait();
            }
            catch (Exception e)
            {
                if (args.Length > 0)
                    Logger.Error(args[0]);
                Logger.Error(e.ToString());
                // Fail to print then exit without printing
            }
        }


        private static void InitializeSettings()
        {
            Logger.Initialize();

            TraceEventType traceLevel;
            // A missing or unknown value leaves traceLevel at 0, which the listener setup below
            // replaces with Error.
            Enum.TryParse(ConfigurationManager.AppSettings["TraceLevel"], true, out traceLevel);


            // make sure our directories are in place for file logging
            string assemblyName = AppDomainUtilities.GetAssemblyName();
            // The log folder is the common application data folder, then DomainRootPath, then the
            // assembly name.
            string commonAppDataLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppDomainUtilities.DomainRootPath, assemblyName);
            if (!Directory.Exists(commonAppDataLogPath))
            {
                Directory.CreateDirectory(commonAppDataLogPath);
            }

            // A TraceLevel of Warning lets Critical, Error and Warning events through; an unset
            // value gives Error.
            BufferTraceListener fileLogger = new BufferTraceListener(Path.Combine(commonAppDataLogPath, assemblyName + ".log"), traceLevel > 0 ? traceLevel : TraceEventType.Error);
            Trace.Listeners.Add(fileLogger);
            // AutoFlush makes Trace call Flush after each write, so entries reach the file without
            // waiting for the listener's timer.
            Trace.AutoFlush = true;
        }
    }
}
