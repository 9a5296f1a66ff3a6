/*
 * Provides the screen-capture plug-in and its provider, which offers one hidden instance named
 * "Singleton". ActivatePlugIn reads the image format and JPEG quality from the enterprise settings
 * and the tool-box flag from HKCU, then starts listening for capture requests. Each request is
 * acknowledged, then a new STA thread shows the capture form modally. When the form closes, the
 * plug-in sends a canceled message, or a completed message whose JSON holds the preview and the
 * image as a data URL. Any exception on that thread is logged and sent as an error message.
 * Activation must come first, because Encode reads the settings it loads.
 */
using Dravonor.Synapse.Agent.Desktop.Interface;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Drawing;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using SettingsKey = Dravonor.Synapse.Helper.Constants.SettingsKey;

namespace Dravonor.Synapse.Agent.Desktop
{
    /// <summary>
    /// Exported as "ScreenCapture", the pre-authorised plug-in name; one hidden instance, "Singleton".
    /// </summary>
    [Export("ScreenCapture", typeof(IPlugInProvider))]
    public sealed class ScreenCaptureProvider : PlugInProviderBase, IPlugInProvider
    {
        /// <summary>
        /// MEF calls this constructor with the export named "agent". The plug-in type is passed to
        /// the base class together with the agent.
        /// </summary>
        [ImportingConstructor]
        public ScreenCaptureProvider([Import("agent")] IAgent agent) : base(agent, typeof(ScreenCapturePlugIn))
        {
        }

        /// <summary>
        /// The same value is reported in the entry that GetApplicationsInfo returns.
        /// </summary>
        public bool ExclusiveInstance { get; } = true;

        /// <summary>
        /// A new array is built on each call. Its one name matches the InstanceName in
        /// GetApplicationsInfo.
        /// </summary>
        public string[] Names { get { return new[] { "Singleton" }; } }

        /// <summary>
        /// The name is not checked, and nothing is cached: each call builds a new plug-in carrying
        /// whatever name it is given.
        /// </summary>
        public IPlugIn GetInstance(string name)
        {
            return new ScreenCapturePlugIn(Agent, name);
        }

        /// <summary>
        /// Returns a single entry with ShowInSettings false, so the plug-in is not listed on a
        /// settings page. Its Name is "Singleton - " followed by the contract name.
        /// </summary>
        public IEnumerable<PlugInInfo> GetApplicationsInfo()
        {
            return new List<PlugInInfo>
            {
                new PlugInInfo
                {
                    Name = "Singleton - " + ContractName,
                    DisplayName = TypeDisplayName,
                    TypeDisplayName = TypeDisplayName,
                    ContractName = ContractName,
                    InstanceName = "Singleton",
                    ShowInSettings = false,
                    Assembly = Assembly.GetExecutingAssembly().ManifestModule.Name,
                    ExclusiveInstance = ExclusiveInstance
                }
            };
        }

        /// <summary>
        /// Explicit interface implementations that return the base class's ContractName and
        /// TypeDisplayName.
        /// </summary>
        string IPlugInProvider.ContractName { get { return ContractName; } }
        string IPlugInProvider.TypeDisplayName { get { return TypeDisplayName; } }
    }

    /// <summary>
    /// On SCREEN_CAPTURE_REQUESTED: acknowledges, shows the capture form on a UI (STA) thread of its
    /// own and answers with SCREEN_CAPTURE_COMPLETED (the preview and the image in the configured
    /// format), SCREEN_CAPTURE_CANCELED, or SCREEN_CAPTURE_ERROR (the error message).
    /// </summary>
    [PlugInContract("ScreenCapture", "Screen Capture")]
    internal class ScreenCapturePlugIn : PlugInBase, IPlugIn
    {
        /// <summary>
        /// Set in ActivatePlugIn and read by Encode on the capture thread.
        /// </summary>
        private ScreenCaptureSettings settings;
        /// <summary>
        /// False unless the plug-in's HKCU key holds a value that converts to true.
        /// </summary>
        private bool moveToolBoxAfterSelection;

        public ScreenCapturePlugIn(IAgent agent, string instanceName) : base(agent, instanceName)
        {
        }

        protected override void ActivatePlugIn()
        {
            // Result blocks activation until the server settings arrive.
            var values = Agent.EnterpriseSession.Settings.GetSettings(new[] { SettingsKey.ScreenCaptureImageFormat, SettingsKey.ScreenCaptureJPEGQuality }).Result;
            // A missing format leaves Format null, and Encode then falls back to JPEG. A missing
            // quality becomes 50.
            settings = new ScreenCaptureSettings
            {
                Format = values.TryGetValue(SettingsKey.ScreenCaptureImageFormat, out var format) ? Convert.ToString(format) : null,
                JPEGQuality = values.TryGetValue(SettingsKey.ScreenCaptureJPEGQuality, out var quality) ? Convert.ToInt32(quality) : 50
            };
            // OpenSubKey returns null when the key does not exist, so key?. and ?? false give
            // false in that case.
            using (var key = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns + "\\" + Name))
            {
                moveToolBoxAfterSelection = Convert.ToBoolean(key?.GetValue(RegistryValues.PlugIn.ScreenCapture.MoveToolBoxAfterSelection, false) ?? false);
            }
            // The listener is registered last, so no request is handled before settings and the
            // flag are loaded.
            Agent.MessageHandler.Listen(OnCaptureRequested, Messages.ScreenCapture.Requested);
        }

        protected override void StopPlugIn()
        {
            // Only removes the handler; a capture already running on its own thread still finishes
            // and answers.
            Agent.MessageHandler.UnListen(OnCaptureRequested, Messages.ScreenCapture.Requested);
        }

        protected override void DisposePlugIn()
        {
        }

        /// <summary>
        /// The acknowledgement echoes the request JSON unchanged; the request content is not used
        /// otherwise. The capture runs on a new thread so this handler returns at once.
        /// </summary>
        private void OnCaptureRequested(string json)
        {
            Agent.MessageHandler.SendMessageAsync(json, Messages.ScreenCapture.RequestedAck);
            var thread = new Thread(Capture);
            // Windows Forms dialogs need a single-threaded apartment, and the state must be set
            // before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// The try covers creating the form, showing it, and encoding and sending the result.
        /// </summary>
        private void Capture()
        {
            try
            {
                using (var form = new CaptureForm())
                {
                    IScreenCapture capture = form;
                    // Both properties are set before ShowDialog so the form has them when it
                    // opens.
                    capture.TempPath = Path.GetTempPath();
                    capture.TrackSelectionWithToolBox = moveToolBoxAfterSelection;
                    // Blocks the capture thread until the user closes the form.
                    form.ShowDialog();
                    // Answer reads Captured, Image and PreviewData before the using block disposes
                    // the form.
                    Answer(capture);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Screen capture failed", e);
                // Only the message text is sent; the stack trace goes to the log.
                Agent.MessageHandler.SendMessageAsync(e.Message, Messages.ScreenCapture.Error);
            }
        }

        private void Answer(IScreenCapture capture)
        {
            // Any closed form without a capture counts as canceled, and that message has an empty
            // payload.
            if (!capture.Captured)
            {
                Agent.MessageHandler.SendMessageAsync(string.Empty, Messages.ScreenCapture.Canceled);
                return;
            }
            // Json.NET takes the anonymous object's property names as keys, giving "PreviewData"
            // and "ImageData".
            var data = JsonConvert.SerializeObject(new { capture.PreviewData, ImageData = Encode(capture.Image) });
            Agent.MessageHandler.SendMessageAsync(data, Messages.ScreenCapture.Completed);
        }

        /// <summary>
        /// The image as a data URL: PNG when the configured format is PNG, otherwise JPEG at the
        /// configured quality.
        /// </summary>
        private string Encode(Bitmap image)
        {
            // The comparison ignores case, so "png" or "Png" selects PNG. Null or any other value
            // gives JPEG.
            bool png = string.Equals(settings.Format, "PNG", StringComparison.OrdinalIgnoreCase);
            // A GUID in "N" format (32 hex digits) makes a unique temporary file name for each
            // call.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + (png ? ".png" : ".jpg"));
            if (png)
                image.Save(path, ImageFormat.Png);
            else
                image.SaveJpg(path, settings.JPEGQuality);
            try
            {
                // For example, with PNG the result is "data:image/png;base64," followed by the
                // Base64 of the saved file's bytes.
                return (png ? "data:image/png;base64," : "data:image/jpeg;base64,") + Convert.ToBase64String(File.ReadAllBytes(path));
            }
            finally
            {
                // Runs even when reading the file fails, so the temporary file does not stay
                // behind.
                File.Delete(path);
            }
        }
    }
}
