/*
 * Connects the agent to an external analysis application. The provider creates an instance per
 * configured name, and `SetDistinctInstanceConfig` builds `partialUrl` before `ActivatePlugIn`
 * passes it to a file watcher on the exchange folder. `ActivatePlugIn` also listens for the launch
 * message. `TomTecFileDownloader` is the base class's downloader delegate: it takes the images
 * returned by `ApplicationDownloaderInitialize`, writes a launch XML listing them by study and
 * series, starts the watcher, and then starts the external process. `StopPlugIn` undoes
 * activation: it reports the stopped status, stops listening, unregisters settings sync, releases
 * the cache manager and disposes the watcher.
 */
using System.ComponentModel.Composition;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Helper.Model;
using D = System.Drawing;
using Dravonor.Synapse.Agent.CV.Helpers;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Dravonor.Synapse.Agent.CV.TabPages;
using System.ServiceModel;

namespace Dravonor.Synapse.Agent.CV.TomTec
{
    /// <summary>
    /// This is the TomTec PlugIn class, which will implement the required methods for running the TomTec 
    /// </summary>
    [PlugInContract("TomTec")]
    class TomTecPlugIn : AnalysisIntegrationPlugin
    {
        private string partialUrl;

        /// <summary>
        /// Plugin constructor
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="instanceName"></param>
        public TomTecPlugIn(IAgent agent, string instanceName) :
            base(agent, instanceName, "TomTec", "TomTecTemp", @"C:\TomTec\ImageCom_5.5_Standalone_TTA2.1.1_324318\Client\ImageCom\ImageCom.exe",
                "1", "/command exit", CVConstants.TomTec.AbortExcludeFileDeletes)
        {
            // Translated by key, with the literal as fallback; `DisplayName` below joins it to the
            // instance name, e.g. "Lab1 - " plus the translation.
            this.TypeDisplayName = this.Agent.I18N.Translate("TomTecAppTitle", "TOMTEC-ARENA");
            // The logging name always uses the literal title, so it does not change with the
            // translation.
            this.DisplayNameLogging = this.InstanceName + " - TOMTEC-ARENA";
            this.DisplayName = this.InstanceName + " - " + this.TypeDisplayName;
            // Registers `TomTecFileDownloader` with the base class as the method that handles a
            // download and launch.
            this.ApplicationDownloaderMethod = TomTecFileDownloader;
            this.UpdateModality = true;
        }

        /// <summary>
        /// Nothing is held here; watcher and cache cleanup happen in `StopPlugIn` and in the
        /// activation failure path.
        /// </summary>
        protected override void DisposePlugIn()
        {
        }

        #region IPlugIn Pattern Implementation 

        /// <summary>
        /// The settings argument is not read; only the enterprise session's scheme and server name
        /// feed `partialUrl`.
        /// </summary>
        protected override void SetDistinctInstanceConfig(object settings)
        {
            partialUrl = this.Agent.EnterpriseSession.Scheme + @"://" + this.Agent.EnterpriseSession.ServerName + @"/api/dcm/storage/GPI/TomTec/Input/";
        }


        /// <summary>
        /// Method for activating the IPlugIn. Also initializes the file watcher for the application and cache manager.
        /// If not exceptions are found watching is started and settings are synchronized.
        /// </summary>
        protected override void ActivatePlugIn()
        {
            // The watcher reacts to renamed and changed files in the exchange folder, accepts only
            // those that `IsTomTecXMLFile` approves, and gets `partialUrl` for its uploads.
            this.fileWatcher = new PlugInFileWatcher(AppName, this.Agent, this.messages, this.Agent.EnterpriseSession.ServerName, this.Agent.EnterpriseSession.Scheme,
                                                     this.exchangeFolderPath, new WatcherChangeTypes[] { WatcherChangeTypes.Renamed, WatcherChangeTypes.Changed },
                                                     IsTomTecXMLFile, false, this.partialUrl);

            // Base activation runs after the watcher exists, so the watcher is already created
            // whenever base activation sets up its part.
            base.ActivatePlugIn();

            //Listen for send
            this.Agent.MessageHandler.Listen(OnLaunchApplicationWithDownloadMessageReceived, "Dcm.ExternalIntegration.LaunchTomTec");

            // If registration or the status send throws, the cache manager is released and the
            // watcher disposed, and the exception is rethrown so the caller sees activation fail.
            try
            {
                //Register Plugin settings synhronization
                TomTecSettingsSynchronizer.Register(this, ContractName, InstanceName);

                // Reports the running status only after settings registration has succeeded.
                SendStatus(true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("An error occured while activating Tom Tec plugin.\r\n" + ex);
                SendMessageToViewer("An error occured while activating Tom Tec plugin.");

                //Optimum cache manager release
                this.cacheMgr?.ReleaseManager();

                //Dispose file watcher in case has started the watching
                this.fileWatcher?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Trigger the PlugIn stop method. Also unsubscribes to the applications launcher message subjects and disposes of the 
        /// file watcher.
        /// </summary>
        protected override void StopPlugIn()
        {
            // The stopped status goes out before any teardown.
            SendStatus(false);

            base.StopPlugIn();

            // Uses the same handler and subject as the `Listen` call in `ActivatePlugIn`, so
            // launch messages stop reaching this instance.
            this.Agent.MessageHandler.UnListen(OnLaunchApplicationWithDownloadMessageReceived, "Dcm.ExternalIntegration.LaunchTomTec");

            // A failure to unregister is only traced, so the cache release and watcher disposal
            // below still run.
            try
            {
                TomTecSettingsSynchronizer.Unregister(ContractName, InstanceName);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error disposing Tom Tec Plugin. " + ex);
            }

            this.cacheMgr.ReleaseManager();
            this.fileWatcher.Dispose();
        }
        #endregion

        /// <summary>
        /// Entry point for a launch: `jsonObj` is the launch payload handed to
        /// `ApplicationDownloaderInitialize`, which returns the integration data plus a map from
        /// file name to image. Any error outside the XML step ends in the outer catch with a
        /// generic viewer message.
        /// </summary>
        public void TomTecFileDownloader(string jsonObj)
        {
            try
            {
                //Initialize the download process
                Tuple<LaunchIntegrationData, Dictionary<string, LaunchIntegrationImage>> LaunchIntegData =
                                                                                 ApplicationDownloaderInitialize(jsonObj, "Dcm.ExternalIntegration.TomTecIntegrationDownloadStatus", false);

                // A null result or a cancelled token ends the launch quietly, with no viewer
                // message.
                if (LaunchIntegData == null || token.IsCancellationRequested)
                    return;

                LaunchIntegrationData IntegrationData = LaunchIntegData.Item1;

                Dictionary<string, LaunchIntegrationImage> launchIntegrationData = LaunchIntegData.Item2;

                // `canStartApplication` comes from the base class; when it is false the launch is
                // aborted with a "No study found" message.
                if (this.canStartApplication)
                {
                    string ttArgsXMLPath;
                    //Generate ImageComLaunch.xml file. Return patth to xml
                    try
                    {
                        // The study UID comes from the first image. An empty `Images` list makes
                        // `First` throw, which this inner catch reports as a preparation error.
                        ttArgsXMLPath = GenerateImageComXmlFile(IntegrationData.Images.First().StudyUID, launchIntegrationData);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Error occurred when attempting to generate TomTec ImageCom XML file. " + ex);
                        SendMessageToViewer($"An error occured while preparing to launch Tom Tec.");
                        return;
                    }

                    // Paths are quoted, so a path containing spaces stays a single argument.
                    string args = $@"/file ""{ttArgsXMLPath}"" /mmtexport ""{exchangeFolderPath}""";

                    //Start file watching
                    this.fileWatcher.StartFileWatching();

                    //Launch application
                    var procStartInfo = new ProcessStartInfo(this.appPath, args);
                    // The watcher was started first, so files the application writes into the
                    // exchange folder while it runs are seen. Arguments look like: /file
                    // "C:\Ex\ImageComLaunch.xml" /mmtexport "C:\Ex".
                    this.ApplicationProcess = System.Diagnostics.Process.Start(procStartInfo);
                    // `Exited` is raised only when `EnableRaisingEvents` is true, so this line
                    // must come before relying on `OnManuallyCloseApplication`.
                    this.ApplicationProcess.EnableRaisingEvents = true;
                    this.ApplicationProcess.Exited += OnManuallyCloseApplication;

                }
                else
                {
                    string abortErrMsg = "Tom Tec: Aborting launch. No study found.";
                    SendMessageToViewer(abortErrMsg);
                    Trace.TraceError(abortErrMsg);
                }
            }
            catch (Exception ex)
            {
                // Details go to the trace; the viewer only receives the generic text.
                string errMsg = "An error occurred while attempting to launch TomTec ImageCom  application.";
                Trace.TraceError(errMsg + " " + ex);
                SendMessageToViewer(errMsg);
            }
        }

        #region Private Helper methods
        /// <summary>
        /// Writes the launch XML into the exchange folder, replacing any earlier file of that name.
        /// The structure is `FILELIST` containing `STUDY`, whose `SERIES` elements hold `IMAGE`
        /// elements, followed by `STORESCP` and `WINDOW` as siblings of `STUDY`.
        /// </summary>
        private string GenerateImageComXmlFile(string studyInstanceUID, Dictionary<string, LaunchIntegrationImage> launchIntegData)
        {
            string xmlPath = Path.Combine(this.exchangeFolderPath, "ImageComLaunch.xml");

            using (XmlWriter writer = XmlWriter.Create(xmlPath))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("FILELIST");
                writer.WriteAttributeString("Creator", "DravoNor");
                writer.WriteAttributeString("Version", "1.0");

                //Init Study node
                writer.WriteStartElement("STUDY");

                //Write StudyInstanceUID. 
                if (!String.IsNullOrEmpty(studyInstanceUID))
                    writer.WriteAttributeString("StudyUID", studyInstanceUID);

                // Series grouping follows dictionary enumeration order: a new `SERIES` opens
                // whenever the UID differs from the previous entry's. For example, series A, A, B,
                // A gives three `SERIES` elements, two of them for A.
                bool firstPass = true;
                string lastSeriesUID = null;

                foreach (KeyValuePair<string, LaunchIntegrationImage> imgMap in launchIntegData)
                {
                    //Initiate series node when series uid changes or series node has not been initiated yet
                    if (firstPass || imgMap.Value.SeriesUID != lastSeriesUID)
                    {
                        //Close previous if not firstpass
                        if (!firstPass)
                            writer.WriteEndElement();

                        //Start a new series
                        writer.WriteStartElement("SERIES");
                        lastSeriesUID = imgMap.Value.SeriesUID;

                        firstPass = false;
                        // Attributes must be written right after `WriteStartElement` and before
                        // any child, so both go here ahead of the first `IMAGE`.
                        writer.WriteAttributeString("SeriesUID", lastSeriesUID);
                        writer.WriteAttributeString("RepositoryRoot", "");
                    }

                    //Add images to the series
                    writer.WriteStartElement("IMAGE");
                    // Looking up the key again returns the same image as `imgMap.Value`;
                    // `FileName` is the dictionary key itself.
                    writer.WriteAttributeString("ImageInstanceUID", launchIntegData[imgMap.Key].SOPInstanceUID);
                    writer.WriteAttributeString("FileName", imgMap.Key);
                    writer.WriteEndElement();
                }

                //End Series node
                writer.WriteEndElement();
                //End Study node
                writer.WriteEndElement();

                //Write Application communication settings
                writer.WriteStartElement("STORESCP");
                // The same folder is passed as `/mmtexport` and is the one the file watcher
                // observes.
                writer.WriteAttributeString("Path", exchangeFolderPath);
                writer.WriteEndElement();
                //Write Window Monitor settings
                writer.WriteStartElement("WINDOW");
                // `monitor` is a value held outside this method and is written as given.
                writer.WriteAttributeString("Monitor", monitor);
                writer.WriteEndElement();

                // Closes `FILELIST`, the root element.
                writer.WriteEndElement();
                writer.WriteEndDocument();
                // Flushes buffered output before the writer is disposed and the path is handed to
                // the process.
                writer.Flush();
            }

            return xmlPath;
        }

        /// <summary>
        /// Filter used by the file watcher. It returns true only for an existing file whose
        /// extension is exactly ".xml" (case-sensitive, so ".XML" fails) and whose first line
        /// starts with `&lt;TT_XML_DATACONTAINER`. A file that begins with an XML declaration line
        /// is rejected.
        /// </summary>
        private bool IsTomTecXMLFile(string inFile)
        {
            if (File.Exists(inFile))
            {
                if (Path.GetExtension(inFile) != ".xml")
                    return false;

                using (FileStream stream = new FileStream(inFile, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader file = new StreamReader(stream))
                    {
                        string firstLine = file.ReadLine();

                        // An empty file makes `ReadLine` return null, which gives false.
                        if (firstLine != null && firstLine.StartsWith("<TT_XML_DATACONTAINER"))
                            return true;
                    }
                }
            }

            return false;
        }
        #endregion
    }
}
