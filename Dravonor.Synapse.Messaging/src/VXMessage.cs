/*
 * Connects this program to a messaging object created by name, and passes notifications out and
 * received messages in as JSON. Notify and NotifyModality run on a thread-pool task. Text with a
 * brace is parsed and nested as JSON under "data". Other text is sent as a plain string, and so is
 * any text whose handling throws. A null or empty id, key, modality or procedure is sent as an
 * empty string. Each received message is parsed and raised as MessageReceived, but only while
 * handlers are attached.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Models;
using Dravonor.Synapse.Messaging.Objects;
using System;
using GarroZo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Dynamic;
using Dravonor.Synapse.Messaging.Interfaces;

namespace Dravonor.Synapse.Messaging
{
    public class VXMessage : Base, IMessage, IDisposable
    {
        // ***** private *****
        private DACMessaging messaging;

        // ***** public *****
        public static string ServerUrl;

        // ***** events *****
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public VXMessage()
        {
            // The object is created by name through late-bound activation, so construction fails
            // if nothing is registered under that name. The Receive subscription lasts for the
            // life of the instance.
            messaging = (DACMessaging)Microsoft.VisualBasic.Interaction.CreateObject("GarroZo.DACMessaging");
            messaging.Receive += Messaging_Receive;
        }


        // ***** event methods *****
        public Task Notify(string data, string id, string key = null)
        {
            // Work runs on the thread pool, so the caller only sees completion or a fault through
            // the returned task. A null data throws inside the try and falls to the string path.
            return Task.Run(() =>
            {
                try
                {
                    // For example, "abc" goes out as {"id":"","key":"","data":"abc"}, while
                    // {"a":1} goes out as {"id":"","key":"","data":{"a":1}}. Text such as "x{"
                    // fails to parse and ends in the catch. If Send throws on the object path, the
                    // catch sends the same text again as a string.
                    if (data.Contains("{"))
                    {
                        object dataObject = JsonConvert.DeserializeObject(data);
                        NotifyObject(dataObject, id, key);
                    }
                    else
                    {
                        NotifyString(data, id, key);
                    }
                }
                catch
                {
                    NotifyString(data, id, key);
                }
            });
        }

        private void NotifyObject(object data, string id, string key)
        {
            // An ExpandoObject lets the parsed token serialize as nested JSON instead of an
            // escaped string.
            dynamic notifyData = new ExpandoObject();
            notifyData.id = string.IsNullOrEmpty(id) ? "" : id;
            notifyData.key = string.IsNullOrEmpty(key) ? "" : key;
            notifyData.data = data;

            messaging.Send(JsonConvert.SerializeObject(notifyData));
        }

        private void NotifyString(string data, string id, string key)
        {
            VXNotifyData notifyData = new VXNotifyData()
            {
                id = string.IsNullOrEmpty(id) ? "" : id,
                key = string.IsNullOrEmpty(key) ? "" : key,
                data = data
            };
            messaging.Send(JsonConvert.SerializeObject(notifyData, typeof(VXNotifyData), null));
        }

        public Task NotifyModality(string data, string id, string key, string modality = null, string procedure = null)
        {
            // Uses the same brace test and fallback as Notify, and also adds modality and
            // procedure.
            return Task.Run(() =>
            {
                try
                {
                    if (data.Contains("{"))
                    {
                        object dataObject = JsonConvert.DeserializeObject(data);
                        NotifyModalityObject(dataObject, id, key, modality, procedure);
                    }
                    else
                    {
                        NotifyModalityString(data, id, key, modality, procedure);
                    }
                }
                catch
                {
                    NotifyModalityString(data, id, key, modality, procedure);
                }
            });
        }

        private void NotifyModalityObject(object data, string id, string key, string modality, string procedure)
        {
            dynamic notifyData = new ExpandoObject();
            notifyData.id = string.IsNullOrEmpty(id) ? "" : id;
            notifyData.key = string.IsNullOrEmpty(key) ? "" : key;
            notifyData.modality = string.IsNullOrEmpty(modality) ? "" : modality;
            notifyData.procedure = string.IsNullOrEmpty(procedure) ? "" : procedure;
            notifyData.data = data;

            messaging.Send(JsonConvert.SerializeObject(notifyData));
        }

        private void NotifyModalityString(string data, string id, string key, string modality, string procedure)
        {
            VXNotifyModalityData notifyData = new VXNotifyModalityData()
            {
                id = string.IsNullOrEmpty(id) ? "" : id,
                key = string.IsNullOrEmpty(key) ? "" : key,
                modality = string.IsNullOrEmpty(modality) ? "" : modality,
                procedure = string.IsNullOrEmpty(procedure) ? "" : procedure,
                data = data
            };
            messaging.Send(JsonConvert.SerializeObject(notifyData));
        }

        private void Messaging_Receive(string Message)
        {
            // Parsing is skipped entirely when no handler is attached.
            if (MessageReceived != null && MessageReceived.GetInvocationList().Length > 0)
            {
                dynamic data = JsonConvert.DeserializeObject(Message);

                MessageReceivedEventArgs args;
                args = new MessageReceivedEventArgs();
                args.key = data.key;
                // Only a non-blank JSON string is passed as is; an object, array, number or other
                // token is re-serialized to its JSON text instead of passed as a string.
                JValue dataToken = data.data as JValue;
                string dataText = dataToken?.Value as string;
                // For example, a "data" of "hello" gives hello. A "data" of {"a":1} gives the text
                // {"a":1}. An empty string gives "" with its quotes, and a missing field gives
                // null.
                args.data = string.IsNullOrWhiteSpace(dataText) ? JsonConvert.SerializeObject(data.data) : dataText;
                args.modality = data.modality;
                args.procedure = data.procedure;
                args.id = data.id;

                // The null-conditional call covers handlers that were removed after the check
                // above.
                MessageReceived?.Invoke(this, args);
            }
        }

        private IEventLogger eventLogger;


    }
}
