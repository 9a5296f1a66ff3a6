/*
 * Exchanges clinical context values with other applications through the agent's message handler. A
 * get call sends a request with a new id and blocks on a ManualResetEvent until a matching
 * response arrives or the delay runs out. Listen must be called first so that OnReceiveCCData
 * receives CLINICAL_CONTEXT_GET_RESPONSE messages. That handler finds the pending entry by id in
 * the static requests map, stores the response data and signals the waiting caller. Set and remove
 * calls send their message and return without waiting for any reply.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Dynamic;

using Newtonsoft.Json;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Interfaces;

namespace Dravonor.Synapse.Agent.Helper
{
	internal class ClinicalContextHelper : IClinicalContextInternal, IClinicalContext
	{
		protected Dravonor.Synapse.Agent.PlugIn.Interfaces.IAgent agent;

		public ClinicalContextHelper(Dravonor.Synapse.Agent.PlugIn.Interfaces.IAgent agent)
		{
			this.agent = agent;
		}

		public void Listen()
		{
			// Listen for Clinical Context receive message
			agent.MessageHandler.Listen(OnReceiveCCData, "CLINICAL_CONTEXT_GET_RESPONSE");
		}

		public void Unlisten()
		{
			// Stop listening for Clinical Context receive message
			agent.MessageHandler.UnListen(OnReceiveCCData, "CLINICAL_CONTEXT_GET_RESPONSE");
		}

		public virtual string GetClinicalContext(string key, string application, int delayMilliSeconds = 2000)
		{
			// Set default return
			string result = "";

			// Request Clinical Context
			GetClinicalContextDataRequest data = new GetClinicalContextDataRequest()
			{
				RequestId = Guid.NewGuid().ToString("N"),
				Key = key
			};
			dynamic obj = new ExpandoObject();
			// A null, empty or whitespace application name is sent as "__any__".
			obj.Application = string.IsNullOrWhiteSpace(application) ? "__any__" : application;
			obj.Data = data;
			string json = JsonConvert.SerializeObject(obj);
			ManualResetEvent ev = new ManualResetEvent(false);
			// The entry is added before SendMessage so that a response arriving immediately can
			// still find it; without it OnReceiveCCData ignores the response and the caller waits
			// out the full delay.
			requests.TryAdd(data.RequestId, new CCEvent(ev));

			// Send for Clinical Context request
			agent.MessageHandler.SendMessage(json, "CLINICAL_CONTEXT_GET_REQUEST");

			// Wait for Clinical Context data received or timeout
			if (ev.WaitOne(delayMilliSeconds, false))
			{
				// After the signal, removal returns the CCEvent that OnReceiveCCData put in place,
				// and that entry carries the response in Data.
				CCEvent outVal;
				requests.TryRemove(data.RequestId, out outVal);
				if (outVal != null && outVal.Data.Data.Count > 0)
				{
					// Only the first returned value is used; an empty Data list returns the default.
					result = outVal.Data.Data[0].Value;
				}
			}
			else
			{
				CCEvent outVal;
				// The entry is removed on timeout too, so the static map does not keep the id; a
				// late response then finds no entry and is ignored.
				requests.TryRemove(data.RequestId, out outVal);
			}

			return result;
		}

		/// <summary>
		/// Works like GetClinicalContext, but the keys string is sent as one Key and every returned
		/// item is kept. A null result means the wait timed out, while a response with no items
		/// gives an empty array.
		/// </summary>
		public ClinicalContext[] GetClinicalContexts(string keys, string application, int delayMilliSeconds = 2000)
		{
			// Set default return
			ClinicalContext[] result = null;

			// Request Clinical Context
			GetClinicalContextDataRequest data = new GetClinicalContextDataRequest()
			{
				RequestId = Guid.NewGuid().ToString("N"),
				Key = keys
			};
			dynamic obj = new ExpandoObject();
			obj.Application = string.IsNullOrWhiteSpace(application) ? "__any__" : application;
			obj.Data = data;
			string json = JsonConvert.SerializeObject(obj);
			ManualResetEvent ev = new ManualResetEvent(false);
			requests.TryAdd(data.RequestId, new CCEvent(ev));

			// Send for Clinical Context request
			agent.MessageHandler.SendMessage(json, "CLINICAL_CONTEXT_GET_REQUEST");

			// Wait for Clinical Context data received or timeout
			if (ev.WaitOne(delayMilliSeconds, false))
			{
				CCEvent outVal;
				requests.TryRemove(data.RequestId, out outVal);
				if (outVal != null)
				{
					result = outVal.Data.Data.ToArray();
				}
			}
			else
			{
				CCEvent outVal;
				requests.TryRemove(data.RequestId, out outVal);
			}

			return result;
		}

		/// <summary>
		/// Responses whose id has no pending entry, such as ones for requests that already timed
		/// out, are dropped without signalling.
		/// </summary>
		protected void OnReceiveCCData(string jsonObj)
		{
			GetClinicalContextData data = JsonConvert.DeserializeObject<GetClinicalContextData>(jsonObj);

			// Fire Clinical Context's requestId and set its data.
			CCEvent ev;
			if (requests.TryGetValue(data.RequestId, out ev))
			{
				// A new CCEvent sharing the same wait handle replaces the entry only if the entry
				// is still the one just read. Data is stored before Set, so the woken caller sees
				// the response when it removes the entry.
				CCEvent Newev = new CCEvent(ev.Ev);
				Newev.Data = new GetClinicalContextData { RequestId = data.RequestId, Data = data.Data };
				requests.TryUpdate(data.RequestId, Newev, ev);
				ev.Ev.Set();
			}
		}
		/// <summary>
		/// Sends a single key/value pair. Operation is assigned only when it is non-null; otherwise
		/// the item keeps the default from SetClinicalContextData.
		/// </summary>
		public void SetClinicalContext(string key, string value, string application, string operation)
		{
			// Request Clinical Context

			List<SetClinicalContextData> data = new List<SetClinicalContextData>()
			{
				new SetClinicalContextData()
				{
					Key = key,
					Value = value
				},
			};
			if (operation != null)
			{
				data[0].Operation = operation;
			}
			dynamic obj = new ExpandoObject();
			obj.Application = string.IsNullOrWhiteSpace(application) ? "__any__" : application;
			obj.Data = data;
			string json = JsonConvert.SerializeObject(obj);
			// Send for Clinical Context request
			agent.MessageHandler.SendMessage(json, "CLINICAL_CONTEXT_SET");
		}

		public void SetClinicalContexts(SetClinicalContextData[] ccData, string application)
		{
			// Request Clinical Context
			dynamic obj = new ExpandoObject();
			obj.Application = string.IsNullOrWhiteSpace(application) ? "__any__" : application;
			// The caller's array is serialized as given, so all items go out in one
			// CLINICAL_CONTEXT_SET message.
			obj.Data = ccData;
			string json = JsonConvert.SerializeObject(obj);
			// Send for Clinical Context request
			agent.MessageHandler.SendMessage(json, "CLINICAL_CONTEXT_SET");
		}

		public void RemoveClinicalContexts(string key, string application, string operation = "")
		{
			// Request Clinical Context
			List<ClinicalContext> data = new List<ClinicalContext>()
			{
				new ClinicalContext()
				{
					Key = key
				}
			};
			dynamic obj = new ExpandoObject();
			obj.Application = string.IsNullOrWhiteSpace(application) ? "__any__" : application;
			obj.Data = data;
			// Here Operation sits on the envelope and not on each item, and its default empty
			// string is sent as it stands.
			obj.Operation = operation;
			string json = JsonConvert.SerializeObject(obj);
			// Send for Clinical Context request
			agent.MessageHandler.SendMessage(json, "CLINICAL_CONTEXT_REMOVE");
		}

		public void CleanUp()
		{
			// Stop listening for Clinical Context receive message
			agent.MessageHandler.UnListen(OnReceiveCCData, "CLINICAL_CONTEXT_GET_RESPONSE");
		}

		/// <summary>
		/// Being static, the map is shared by every instance, so any listening instance can
		/// complete a request made through another.
		/// </summary>
		protected static ConcurrentDictionary<string, CCEvent> requests = new ConcurrentDictionary<string, CCEvent>();
	}
}
