/*
 * Renders Razor templates for seven study and session events into files at paths configured per
 * template, and for key-image events also downloads the image over HTTP into the folder of that
 * path. SetDistinctInstanceConfig runs first. It stores the instance settings and checks each
 * template's Razor text and path pair. It drops entries with an unusable path from the inherited
 * templateInfoList, sets the plug-in status, and clears the key-image folder before enabling image
 * transfer. PersistData then picks the target path from the suffix of the template key, calls
 * DownloadImage for key images, renders the template and passes non-blank output to
 * WriteStringToFile. Failures inside the HTTP exchange are sent as JSON status messages through
 * the agent's message handler rather than thrown.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using System.IO;
using System.Net.Http;
using RazorEngine.Text;
using System.Security;
using System.Security.Permissions;
using Newtonsoft.Json;
using System.Text;
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.Generics
{
    /// <summary>
    /// Declares the plug-in contract name FileWriter and the display name File Writer for this
    /// type.
    /// </summary>
    [PlugInContract("FileWriter", "File Writer")]
    class FileWriterPlugIn : TemplatePlugin, IPlugIn, IDisposable
    {
        /// <summary>
        /// Shared by all instances; the false argument makes WriteStringToFile write UTF-8 without
        /// a byte order mark.
        /// </summary>
        private static Encoding UTF8Encoding = new UTF8Encoding(false);
        /// <summary>
        /// Holds the settings cast in SetDistinctInstanceConfig; PersistData reads every template
        /// path from it, so it must be set before any data is persisted.
        /// </summary>
        private FileWriterInstanceSettings settings;

        #region Plug-in

        /// <summary>
        /// An instance named Desk1 shows as "Desk1 - " followed by the translated type name.
        /// </summary>
        public FileWriterPlugIn(IAgent agent, string instanceName)
            : base(agent, instanceName)
        {
            DisplayName = InstanceName + " - " + TypeDisplayName;
        }

        /// <summary>
        /// Translates the key FileWriterTypeDisplayName and falls back to the base value; this
        /// member hides the base one rather than overriding it, so it applies where this class is
        /// used directly, as in the constructor and the trace messages.
        /// </summary>
        public string TypeDisplayName
        {
            get { return Agent.I18N.Translate("FileWriterTypeDisplayName", base.TypeDisplayName); }
        }

        /// <summary>
        /// Each of the seven templates is checked the same way. A Razor text and path where only
        /// one is set counts as a template error. A valid pair with Razor text but a path failing
        /// IsValidFilePath counts as a path error, and that template's entry is removed from
        /// templateInfoList by its formatted name.
        /// </summary>
        protected override void SetDistinctInstanceConfig(object settings)
        {
            this.settings = (FileWriterInstanceSettings)settings;

            // Each template adds at most one issue because the path check is an else branch, so
            // the count ends between 0 and 7.
            var healthIssues = 0L;

            // IsValidTemplate reads members of the template, so every template object in the
            // settings must be non-null here.
            if (!IsValidTemplate(this.settings.OpenStudyTemplate))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Open Study"));
                Trace.TraceError("Open Study template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }
            else if (!string.IsNullOrEmpty(this.settings.OpenStudyTemplate.RazorTemplate) && !IsValidFilePath(this.settings.OpenStudyTemplate.Path))
            {
                // The entry name comes from the OpenStudy format filled with the instance name and
                // contract name; removing it keeps a template with an unusable path out of
                // templateInfoList, whose remaining size later decides the status.
                var templateInfo = templateInfoList.Where(template => template.Name == string.Format(XmlRazorTemplates.OpenStudy, _settings.Name, ContractName)).FirstOrDefault();

                if (templateInfo != null)
                {
                    templateInfoList.Remove(templateInfo);
                }

                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplatePathMisconfigured", "{0} path is misconfigured"), "Open Study"));
                Trace.TraceError("Open Study path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }

            if (!IsValidTemplate(this.settings.CloseStudyTemplate))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Close Study"));
                Trace.TraceError("Close Study template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }
            else if (!string.IsNullOrEmpty(this.settings.CloseStudyTemplate.RazorTemplate) && !IsValidFilePath(this.settings.CloseStudyTemplate.Path))
            {
                // Same removal as for Open Study, using the CloseStudy name format.
                var templateInfo = templateInfoList.Where(template => template.Name == string.Format(XmlRazorTemplates.CloseStudy, _settings.Name, ContractName)).FirstOrDefault();

                if (templateInfo != null)
                {
                    templateInfoList.Remove(templateInfo);
                }

                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplatePathMisconfigured", "{0} path is misconfigured"), "Close Study"));
                Trace.TraceError("Close Study path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }

            if (!IsValidTemplate(this.settings.ComparisonsChangedTemplate))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Comparisons Changed"));
                Trace.TraceError("Comparisons Changed template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }
            else if (!string.IsNullOrEmpty(this.settings.ComparisonsChangedTemplate.RazorTemplate) && !IsValidFilePath(this.settings.ComparisonsChangedTemplate.Path))
            {
                var templateInfo = templateInfoList.Where(template => template.Name == string.Format(XmlRazorTemplates.ComparisonsChanged, _settings.Name, ContractName)).FirstOrDefault();

                if (templateInfo != null)
                {
                    templateInfoList.Remove(templateInfo);
                }

                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplatePathMisconfigured", "{0} path is misconfigured"), "Comparisons Changed"));
                Trace.TraceError("Comparisons Changed path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }

            if (!IsValidTemplate(this.settings.LoggedInTemplate))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Login"));
                Trace.TraceError("Login template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }
            else if (!string.IsNullOrEmpty(this.settings.LoggedInTemplate.RazorTemplate) && !IsValidFilePath(this.settings.LoggedInTemplate.Path))
            {
                var templateInfo = templateInfoList.Where(template => template.Name == string.Format(XmlRazorTemplates.LoggedIn, _settings.Name, ContractName)).FirstOrDefault();

                if (templateInfo != null)
                {
                    templateInfoList.Remove(templateInfo);
                }

                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplatePathMisconfigured", "{0} path is misconfigured"), "Login"));
                Trace.TraceError("Login path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }

            if (!IsValidTemplate(this.settings.LoggedOutTemplate))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Logout"));
                Trace.TraceError("Logout template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }
            else if (!string.IsNullOrEmpty(this.settings.LoggedOutTemplate.RazorTemplate) && !IsValidFilePath(this.settings.LoggedOutTemplate.Path))
            {
                var templateInfo = templateInfoList.Where(template => template.Name == string.Format(XmlRazorTemplates.LoggedOut, _settings.Name, ContractName)).FirstOrDefault();

                if (templateInfo != null)
                {
                    templateInfoList.Remove(templateInfo);
                }

                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplatePathMisconfigured", "{0} path is misconfigured"), "Logout"));
                Trace.TraceError("Logout path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }

            if (!IsValidTemplate(this.settings.StudyActiveTemplate))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Study Active"));
                Trace.TraceError("Study Active template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }
            else if (!string.IsNullOrEmpty(this.settings.StudyActiveTemplate.RazorTemplate) && !IsValidFilePath(this.settings.StudyActiveTemplate.Path))
            {
                var templateInfo = templateInfoList.Where(template => template.Name == string.Format(XmlRazorTemplates.StudyActive, _settings.Name, ContractName)).FirstOrDefault();

                if (templateInfo != null)
                {
                    templateInfoList.Remove(templateInfo);
                }

                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplatePathMisconfigured", "{0} path is misconfigured"), "Study Active"));
                Trace.TraceError("Study Active path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }

            if (!IsValidTemplate(this.settings.KeyImageTemplate))
            {
                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplateMisconfigured", "{0} template is misconfigured"), "Key Image"));
                Trace.TraceError("Key Image template in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }
            else if (!string.IsNullOrEmpty(this.settings.KeyImageTemplate.RazorTemplate) && !IsValidFilePath(this.settings.KeyImageTemplate.Path))
            {
                var templateInfo = templateInfoList.Where(template => template.Name == string.Format(XmlRazorTemplates.KeyImage, _settings.Name, ContractName)).FirstOrDefault();

                if (templateInfo != null)
                {
                    templateInfoList.Remove(templateInfo);
                }

                AddStatusDetail(string.Format(Agent.I18N.Translate("TemplatePathMisconfigured", "{0} path is misconfigured"), "Key Image"));
                Trace.TraceError("Key Image path in " + TypeDisplayName + " - " + InstanceName + " is misconfigured");
                healthIssues += 1;
            }

            //check key image folder permissions:
            if (this.settings.KeyImageTemplate != null && !string.IsNullOrEmpty(this.settings.KeyImageTemplate.Path))
            {
                // GetDirectoryName gives an empty string for a bare file name, and
                // Directory.Exists is false for it, so such a path never enables image transfer.
                var folderPath = Path.GetDirectoryName(this.settings.KeyImageTemplate.Path);

                // Both the existence check and the write-permission check must pass before the
                // folder is cleared; otherwise workstationSupportsImageTransfer keeps its current
                // value.
                if (Directory.Exists(folderPath) && VerifyFolderPermission(folderPath))
                {
                    // Deletes only the files directly in the folder, not subfolders, so images
                    // from an earlier run do not remain; a file that cannot be deleted throws out
                    // of this method.
                    var imageFolder = new DirectoryInfo(folderPath);
                    // delete all existing images on startup
                    foreach (FileInfo file in imageFolder.GetFiles())
                        file.Delete();

                    this.workstationSupportsImageTransfer = true;
                }
            }

            // The status changes only when there are issues; with none, the current status is
            // kept.
            if (healthIssues > 0)
            {
                // If only the Login path is bad and other entries remain in templateInfoList, the
                // status becomes ReadyWithSomeErrors; if no entries remain, it becomes NotReady.
                Status = templateInfoList.Count > 0 ? PlugInStatus.ReadyWithSomeErrors : PlugInStatus.NotReady;
            }
        }

        /// <summary>
        /// Returns true when the Razor text and path are both set or both blank, false when only
        /// one is set. Text set with a blank path gives true == true, negated to false; both set
        /// gives true == false, negated to true.
        /// </summary>
        bool IsValidTemplate(Template template)
        {
            return !(!string.IsNullOrWhiteSpace(template.RazorTemplate) == string.IsNullOrWhiteSpace(template.Path));
        }

        /// <summary>
        /// Only defers to the base activation.
        /// </summary>
        protected override void ActivatePlugIn()
        {
            base.ActivatePlugIn();
        }

        #endregion

        /// <summary>
        /// Exceptions from path selection, image download or rendering are logged and not rethrown,
        /// so a failing event writes no file and does not reach the caller.
        /// </summary>
        protected override void PersistData<T>(T data, string templateKey)
        {
            try
            {
                // The first suffix the key ends with, in the order shown, picks the path, and
                // environment variables are expanded, so %TEMP%\open.xml lands in the user's temp
                // folder. An unknown key gives an empty path, and nothing is written.
                var path = Environment.ExpandEnvironmentVariables(
                    templateKey.EndsWith(XmlRazorTemplates.OpenStudyKey) ?
                    settings.OpenStudyTemplate.Path :
                    templateKey.EndsWith(XmlRazorTemplates.CloseStudyKey) ?
                    settings.CloseStudyTemplate.Path :
                    templateKey.EndsWith(XmlRazorTemplates.ComparisonsChangedKey) ?
                    settings.ComparisonsChangedTemplate.Path :
                    templateKey.EndsWith(XmlRazorTemplates.LoggedInKey) ?
                    settings.LoggedInTemplate.Path :
                    templateKey.EndsWith(XmlRazorTemplates.LoggedOutKey) ?
                    settings.LoggedOutTemplate.Path :
                    templateKey.EndsWith(XmlRazorTemplates.StudyActiveKey) ?
                    settings.StudyActiveTemplate.Path :
                    templateKey.EndsWith(XmlRazorTemplates.KeyImageKey) ?
                    settings.KeyImageTemplate.Path :
                    string.Empty
                );

                // The image is fetched before rendering, into the folder of the Key Image path;
                // whether the download succeeds does not stop the template from being rendered and
                // written.
                if (templateKey.EndsWith(XmlRazorTemplates.KeyImageKey) && data != null)
                {
                    DownloadImage(data, path);
                }

                // Renders the template registered under templateKey, using the static type T as
                // the model type.
                var result = RazorEngine.Run(templateKey, typeof(T), data);

                // Blank output or an empty path writes nothing, so an existing file is left as it
                // was.
                if (!string.IsNullOrEmpty(path) && !string.IsNullOrWhiteSpace(result))
                {
                    WriteStringToFile(path, result);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// data is dynamic, so its members are bound at run time; if ImageData, FileName, ImageUrl,
        /// RequestId, Verb or PostParams is missing, the call throws and PersistData logs it.
        /// </summary>
        private void DownloadImage(dynamic data, string path)
        {
            // Without image data there is nothing to download.
            if (data.ImageData == null)
                return;

            var folder = Path.GetDirectoryName(path);

            string imageFileName = System.Convert.ToString(data.ImageData.FileName);

            // Rejects names that could leave the folder, such as ..\x.png or C:x.png, before they
            // are joined to it.
            if (!IsPlainFileName(imageFileName))
            {
                Trace.TraceError("OnImageTransferRequest - invalid image file name: " + imageFileName);
                return;
            }

            // Joined with a backslash, so a Key Image path of C:\Images\key.xml and the name
            // key1.png give C:\Images\key1.png.
            var fileURL = string.Join("\\", folder, imageFileName);

            var url = System.Convert.ToString(data.ImageUrl);
            var requestId = System.Convert.ToString(data.RequestId);
            var verb = System.Convert.ToString(data.Verb); // GET or POST
            var postParams = System.Convert.ToString(data.PostParams);

            // Download failures are reported by DownloadFile itself through a status message.
            this.DownloadFile(fileURL, url, requestId, verb, postParams);
        }

        /// <summary>
        /// Accepts only a bare file name: not blank, not . or .., free of slash, backslash, colon
        /// and the characters the platform forbids in file names, and equal to its own
        /// Path.GetFileName. key1.png passes; sub/key1.png fails.
        /// </summary>
        private static bool IsPlainFileName(string fileName)
        {
            return !string.IsNullOrWhiteSpace(fileName)
                && fileName != "."
                && fileName != ".."
                && fileName.IndexOfAny(new[] { '\\', '/', ':' }) < 0
                && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && Path.GetFileName(fileName) == fileName;
        }

        /// <summary>
        /// Returns true only after the whole response body has been copied to fileName. An HTTP
        /// error status sends a Failure status with code 4 and a text of status code, reason phrase
        /// and url; any exception inside the try sends code 3. An invalid url or a null verb throws
        /// before the try and reaches the caller.
        /// </summary>
        private bool DownloadFile(string fileName, string url, string requestId, string verb, string postParams)
        {
            bool result = false;
            // Any verb other than post, in any casing, is sent as GET.
            bool bPostRequest = verb.Equals("post", StringComparison.InvariantCultureIgnoreCase);   // Expected verbs: GET or POST

            using (var httpClient = new HttpClient())
            {
                using (HttpRequestMessage webRequest = new HttpRequestMessage() { RequestUri = new Uri(url) })
                {
                    webRequest.Method = bPostRequest ? HttpMethod.Post : HttpMethod.Get;

                    try
                    {
                        // The sign-on header goes to the enterprise server only, not to any host the message names.
                        if (webRequest.RequestUri.Host.Equals(this.Agent.EnterpriseSession.ServerName, StringComparison.InvariantCultureIgnoreCase))
                            webRequest.Headers.Add(this.Agent.EnterpriseSession.SignOn.Header.Name, this.Agent.EnterpriseSession.SignOn.Header.Value);
                        if (bPostRequest)
                            webRequest.Content = new StringContent(postParams, Encoding.UTF8, "application/json");

                        // Blocks on the send here and on reading the body below, so the calling
                        // thread waits for the whole download.
                        using (HttpResponseMessage response = httpClient.SendAsync(webRequest).Result)
                        {
                            if (response.IsSuccessStatusCode)
                            {
                                using (var inputStream = response.Content.ReadAsStreamAsync().Result)
                                {
                                    // FileMode.Create replaces an existing file of the same name.
                                    using (var outputStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                                    {
                                        inputStream.CopyTo(outputStream);
                                        result = true;
                                    }
                                }
                            }
                            else
                            {
                                string failureReason = ((int)response.StatusCode).ToString() + " " + response.ReasonPhrase + " " + url;
                                string kiStatusErrorMessage = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                                {
                                    RequestId = requestId,
                                    Status = "Failure",
                                    ErrorCode = 4, // 4:HttpRequestError
                                    ErrorText = failureReason
                                });
                                // A successful download sends no message from this method; only
                                // failures go to this status topic.
                                this.Agent.MessageHandler.SendMessageAsync(kiStatusErrorMessage, "Dcm.ExternalIntegration.ImageTransfer.Status", 0);
                                Trace.TraceError("OnImageTransferRequest - HttpRequestError: " + failureReason);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string kiStatusErrorMessage = JsonConvert.SerializeObject(new KeyImageRequestStatus()
                        {
                            RequestId = requestId,
                            Status = "Failure",
                            ErrorCode = 3, // 3:Unexpected Error
                            ErrorText = ex.ToString()
                        });
                        this.Agent.MessageHandler.SendMessageAsync(kiStatusErrorMessage, "Dcm.ExternalIntegration.ImageTransfer.Status", 0);
                        Trace.TraceError("OnImageTransferRequest - Unexpected error: " + ex.ToString());
                    }
                }

            }

            return result;
        }

        /// <summary>
        /// A code-access security check: returns true only when the current AppDomain's grant set
        /// includes write access to folder. The folder itself is not opened.
        /// </summary>
        private bool VerifyFolderPermission(string folder)
        {
            var permClassSet = new PermissionSet(PermissionState.None);
            var writePermission = new FileIOPermission(FileIOPermissionAccess.Write, folder);
            permClassSet.AddPermission(writePermission);
            // is the current domain permitted to do what is in the set i.e  are the current permissions a subset of the permission class set.
            if (!permClassSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
                return false;
            return true;
        }

        /// <summary>
        /// Writes a file to disk.
        /// Synchronous file write operation.
        /// </summary>
        protected void WriteStringToFile(string fileName, string fileContent)
        {
            // An empty name or empty content writes nothing.
            if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(fileContent))
            {
                // GetDirectoryName returns null for a root path such as C:\, and then nothing is
                // written.
                var directory = Path.GetDirectoryName(fileName);

                if (directory != null)
                {
                    // Creates missing parent folders; an existing folder is left as it is.
                    Directory.CreateDirectory(directory);

                    // Overwrites any existing file, encoded as UTF-8 without a byte order mark.
                    File.WriteAllText(fileName, fileContent, UTF8Encoding);
                }
            }
        }
    }
}
