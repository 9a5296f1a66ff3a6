/*
 * Loads desktop-agent configuration from the enterprise "Dcm Api" service and merges it with
 * choices kept in the current user's registry key. InitializeSettings must run first. It fetches
 * the DESKTOP_AGENT settings object through GetPlugInSettings and prunes and extends its
 * discoverable assembly list. It then reads general keys through GetSettings and reconciles
 * browser, port and local-messaging values with the registry. Every request is a synchronous HTTP
 * GET inside Task.Run, sent over the session's HttpClient with the sign-on header.
 * GetModeledPlugInSettings adds a per-key cache that one read empties.
 */
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Constants = Dravonor.Synapse.Agent.PlugIn.Constants;

namespace Dravonor.Synapse.Agent.Helper
{
  internal class EnterpriseSettings : IEnterpriseSettings, IAgentEnterpriseSettings
  {
    /// <summary>
    /// Null until InitializeSettings runs. Browser and DiscoverableAssemblies read through it, so
    /// before then they return null and a Browser assignment is dropped.
    /// </summary>
    private DesktopAgentSettings settings;

    /// <summary>
    /// These defaults remain only if the general settings request yields nothing. Otherwise
    /// InitializeSettings overwrites both ports and writes them to the registry.
    /// </summary>
    public int LocalCommunicationPortHttp { get; set; } = 8081;

    public int LocalCommunicationPortHttps { get; set; } = 8080;

    private IAgentInternalEx agent;

    /// <summary>
    /// Holds one fetched result per key, null results included, until the next
    /// GetModeledPlugInSettings call for that key takes it out.
    /// </summary>
    private Dictionary<string, dynamic> modeledPlugInSettings = new Dictionary<string, dynamic>();

    internal EnterpriseSettings(IAgentInternalEx agent)
    {
      this.agent = agent;
    }

    public string Browser
    {
      get { return settings?.Browser; }
      set { if (settings != null) settings.Browser = value; }
    }

    public bool UseDiagnosticViewer { get; set; }
    public bool UseWorklistOrchestrator { get; set; }

    public LocalCommunicationSetting LocalCommunicationSetting { get; set; }

    public bool LoginClientWithAgentUser { get; set; }

    public List<DiscoverableAssembly> DiscoverableAssemblies
    {
      get { return settings?.DiscoverableAssemblies; }
    }

    /// <summary>
    /// Fetches XML from the Dcm Api base URL plus the SettingsPath app setting plus "/" and the
    /// key, so key "DESKTOP_AGENT" ends the path in "/DESKTOP_AGENT". The XML is deserialized into
    /// type. The result is null after a send failure, a non-OK status or an XML error, and each of
    /// these is traced.
    /// </summary>
    public Task<dynamic> GetPlugInSettings(string key, Type type)
    {
      return Task.Run(() =>
      {
        dynamic retVal = null;
        // new Uri throws if the combined base and path is not an absolute URI, which faults the
        // returned task.
        string requestPath = new Uri(agent.EnterpriseSession.Urls["Dcm Api"] + ConfigurationManager.AppSettings["SettingsPath"]).ToString() + "/" + key;

        // The whole exchange runs inside StopwatchAction.Trace, with a message naming the key and
        // a milliseconds placeholder.
        StopwatchAction.Trace("GetPlugInSettings(\"" + key + "\") : {0} ms", () =>
        {
          HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, requestPath);
          requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
          requestMessage.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
          requestMessage.Headers.Add(agent.EnterpriseSession.SignOn.Header.Name, agent.EnterpriseSession.SignOn.Header.Value);
          HttpResponseMessage responseMessage = null;
          // A failed send is logged and leaves responseMessage null; the method then returns
          // null instead of throwing.
          try
          {
            responseMessage = ((IEnterpriseSessionInternal)agent.EnterpriseSession).HttpClient.SendAsync(requestMessage).GetAwaiter().GetResult();
          }
          catch (Exception ex)
          {
            System.Diagnostics.Trace.TraceError("Error requesting settings.\r\n{0}", ex);
          }
          if (responseMessage != null)
          {
            // Both the response and its content are disposed after either branch has read the
            // body.
            using (responseMessage)
            {
              using (HttpContent content = responseMessage.Content)
              {
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                {
                  try
                  {
                    string data = content.ReadAsStringAsync().GetAwaiter().GetResult();
                    using (StringReader temp = new StringReader(data))
                    {
                      XmlSerializer serializer = new XmlSerializer(type);
                      retVal = serializer.Deserialize(temp);
                    }
                  }
                  catch (Exception ex)
                  {
                    System.Diagnostics.Trace.TraceError("Error processing settings.\r\n{0}", ex);
                  }
                }
                else
                {
                  // A non-OK reply traces the body if it has one, else a line such as
                  // "GetPlugInSettings returned 404: Not Found".
                  string reason = content.ReadAsStringAsync().GetAwaiter().GetResult();
                  if (string.IsNullOrEmpty(reason))
                  {
                    reason = string.Format("GetPlugInSettings returned {0}: {1}", (int)responseMessage.StatusCode, responseMessage.ReasonPhrase);
                  }
                  System.Diagnostics.Trace.TraceError(reason);
                }
              }
            }
          }
        });
        return retVal;
      });
    }

    /// <summary>
    /// Fetches general settings as JSON, e.g. keys {"A","B"} become "?keys=A,B". A failed send is
    /// swallowed without a trace, and the result is then an empty dictionary rather than null. A
    /// non-OK status or a JSON error also leaves the dictionary empty.
    /// </summary>
    public Task<Dictionary<string, dynamic>> GetSettings(string[] keys)
    {
      return Task.Run(() =>
      {
        var retVal = new Dictionary<string, dynamic>();

        // Retrieve values in a single call, comma-separated keys
        string requestPath = new Uri(agent.EnterpriseSession.Urls["Dcm Api"] + ConfigurationManager.AppSettings["GeneralSettingsPath"]).ToString() + "?keys=" + string.Join(",", keys);
        HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, requestPath);
        requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        requestMessage.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
        requestMessage.Headers.Add(agent.EnterpriseSession.SignOn.Header.Name, agent.EnterpriseSession.SignOn.Header.Value);
        HttpResponseMessage responseMessage = null;
        try
        {
          responseMessage = ((IEnterpriseSessionInternal)agent.EnterpriseSession).HttpClient.SendAsync(requestMessage).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
        }
        if (responseMessage != null)
        {
          using (responseMessage)
          {
            using (HttpContent content = responseMessage.Content)
            {
              if (responseMessage.StatusCode == HttpStatusCode.OK)
              {
                try
                {
                  string data = content.ReadAsStringAsync().GetAwaiter().GetResult();
                  // Values come back as Json.NET produces them, and InitializeSettings casts or
                  // converts each one to a string.
                  retVal = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(data);
                }
                catch (Exception ex)
                {
                  System.Diagnostics.Trace.TraceError("Error processing settings.\r\n{0}", ex);
                }
              }
              else
              {
                string reason = content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (string.IsNullOrEmpty(reason))
                {
                  reason = string.Format("GetSettings returned {0}: {1}", (int)responseMessage.StatusCode, responseMessage.ReasonPhrase);
                }
                System.Diagnostics.Trace.TraceError(reason);
              }
            }
          }
        }
        return retVal;
      });
    }

    /// <summary>
    /// Blocks on each request with .Result and must run before Browser or DiscoverableAssemblies
    /// give values. Order matters: the assembly list is pruned before local plug-ins are merged,
    /// and server values are set before registry values override them.
    /// </summary>
    public void InitializeSettings()
    {
      settings = GetPlugInSettings("DESKTOP_AGENT", typeof(DesktopAgentSettings)).Result;

      // Remove instantiable or deprecated PlugIns from the Enterprise Settings
      var plugInsToRemove = new List<string>();
      // Names are collected first and removed in a second loop, because removing from the list
      // while enumerating it would throw InvalidOperationException. An assembly matching an
      // instantiable name skips the deprecated check.
      foreach (var assembly in settings.DiscoverableAssemblies)
      {
        if (Constants.InstantiableAssemblies.Any(item => item.Equals(assembly.Name)))
        {
          plugInsToRemove.Add(Constants.InstantiableAssemblies.First(item => item.Equals(assembly.Name, StringComparison.InvariantCultureIgnoreCase)));
          continue;
        }

        if (Constants.DeprecatedAssemblies.Any(item => item.Equals(assembly.Name)))
        {
          plugInsToRemove.Add(Constants.DeprecatedAssemblies.First(item => item.Equals(assembly.Name, StringComparison.InvariantCultureIgnoreCase)));
        }
      }
      foreach (var name in plugInsToRemove)
      {
        var plugin = settings.DiscoverableAssemblies.First(item => item.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
        settings.DiscoverableAssemblies.Remove(plugin);
      }

      // Handle locally authorized PlugIns
      // The list of local authorized PlugIns may include PlugIns that are not in the
      // Enterprise Settings.  To make sure all of them are represented,
      // 1. Load the locally enabled PlugIns
      var enterpriseSession = agent.EnterpriseSession as IEnterpriseSessionInternal;
      // A copy, so the session's own dictionary changes only through SaveLocallyEnabledPlugIns
      // below.
      var locallyEnabledPlugIns = new Dictionary<string, bool>(enterpriseSession.LocallyEnabledPlugIns);
      // 2. For each locally authorized PlugIn, replace or insert it into the settings
      foreach (var plugin in Constants.LocalAuthorizedPlugIns)
      {
        // An enabled entry with the same ComponentName takes the local Enabled flag. If no enabled
        // entry exists, including when only a disabled one does, the constant plug-in object is
        // appended.
        if (settings.DiscoverableAssemblies.Any(item => item.ComponentName == plugin.ComponentName && item.Enabled))
        {
          settings.DiscoverableAssemblies.First(item => item.ComponentName == plugin.ComponentName).Enabled = plugin.Enabled;
        }
        else
        {
          settings.DiscoverableAssemblies.Add(plugin);
        }
        // Each local plug-in's flag is set in the copied map by ComponentName, overwriting an
        // existing entry or adding a new one.
        if (locallyEnabledPlugIns.Any(item => item.Key == plugin.ComponentName))
        {
          locallyEnabledPlugIns[plugin.ComponentName] = plugin.Enabled;
        }
        else
        {
          locallyEnabledPlugIns.Add(plugin.ComponentName, plugin.Enabled);
        }
      }
      // Persists the merged map through the session.
      enterpriseSession.SaveLocallyEnabledPlugIns(locallyEnabledPlugIns);


      // Handle other settings
      var values = GetSettings(new string[]
      {
        "DesktopAgentBrowser",
        "DesktopAgentLocalCommunication",
        "DesktopAgentPort",
        "HttpsPortDesktopAgent",
        "LoginClientWithAgentUser",
        "SynapseWorklistOrchestrator",
      }).Result;

      // With a null result, every server-driven value below keeps its prior value.
      if (values != null)
      {
        // Matching ignores case; anything other than Never or Always, including a null value,
        // yields Optional.
        var localCommunication = (string)values["DesktopAgentLocalCommunication"];
        if (string.Equals(localCommunication, "Never", StringComparison.OrdinalIgnoreCase))
          LocalCommunicationSetting = LocalCommunicationSetting.Disabled;
        else if (string.Equals(localCommunication, "Always", StringComparison.OrdinalIgnoreCase))
          LocalCommunicationSetting = LocalCommunicationSetting.Always;
        else
          LocalCommunicationSetting = LocalCommunicationSetting.Optional;

        // int.Parse throws on a non-numeric or missing port string, and nothing here catches it.
        LocalCommunicationPortHttp = int.Parse((string)values["DesktopAgentPort"]);
        LocalCommunicationPortHttps = int.Parse((string)values["HttpsPortDesktopAgent"]);

        // Exact, case-sensitive match; any other value, e.g. "chrome", becomes "Default".
        switch (values["DesktopAgentBrowser"].ToString())
        {
          case "Edge":
            settings.Browser = "Edge";
            break;
          case "Chrome":
            settings.Browser = "Chrome";
            break;
          case "SynapseVX":
            settings.Browser = "SynapseVX";
            break;
          default:
            settings.Browser = "Default";
            break;
        }

        if (values.ContainsKey("LoginClientWithAgentUser"))
        {
          // Only "y" in any case turns this on; another value, e.g. "yes", leaves it false.
          LoginClientWithAgentUser = Convert.ToString(values["LoginClientWithAgentUser"]).Equals("y", StringComparison.CurrentCultureIgnoreCase);
        }
      }

      UseWorklistOrchestrator = false;
      // The server value comes first; a SynapseWorklistOrchestrator value in the registry below
      // overrides it.
      if (values.ContainsKey("SynapseWorklistOrchestrator"))
      {
        UseWorklistOrchestrator = Convert.ToString(values["SynapseWorklistOrchestrator"]).Equals("y", StringComparison.CurrentCultureIgnoreCase);
      }

      var selectedBrowser = string.Empty;
      // Opened writable so ports and messaging flags can be stored. If the key does not exist,
      // this whole block is skipped and no per-user browser choice is seen.
      RegistryKey subKey = Registry.CurrentUser.OpenSubKey(RegistryKeys.DesktopAgent, true);
      if (subKey != null)
      {
        using (subKey)
        {
          var obj = subKey.GetValue("SynapseWorklistOrchestrator");
          if (obj != null) UseWorklistOrchestrator = Convert.ToBoolean(obj);

          selectedBrowser = subKey.GetValue(RegistryValues.DesktopAgent.SelectedBrowser, string.Empty).ToString();
          // Optional leaves any stored UseLocalMessaging value unchanged.
          if (LocalCommunicationSetting == LocalCommunicationSetting.Always)
          {
            subKey.SetValue(RegistryValues.DesktopAgent.UseLocalMessaging, true);
          }
          else if (LocalCommunicationSetting == LocalCommunicationSetting.Disabled)
          {
            subKey.SetValue(RegistryValues.DesktopAgent.UseLocalMessaging, false);
          }
          subKey.SetValue(RegistryValues.DesktopAgent.LocalMessagingPortHttp, LocalCommunicationPortHttp);
          subKey.SetValue(RegistryValues.DesktopAgent.LocalMessagingPortHttps, LocalCommunicationPortHttps);

          // A stored choice is discarded when the server picks SynapseVX and the prior agent
          // version is below 7.4. For example, "7.3.2" gives Major 7 and Minor 3 and deletes the
          // choice, while "7.4.0" or an unparsable string keeps it.
          if (!string.IsNullOrEmpty(selectedBrowser) && !string.IsNullOrEmpty(agent.PriorVersion))
          {
            if (settings.Browser == "SynapseVX")
            {
              if (System.Version.TryParse(agent.PriorVersion, out var priorVer))
              {
                if (priorVer.Major < 7 || (priorVer.Major == 7 && priorVer.Minor < 4))
                {
                  subKey.DeleteValue(RegistryValues.DesktopAgent.SelectedBrowser);
                  selectedBrowser = string.Empty;
                }
              }
            }
          }

          subKey.Close();
        }
      }

      // A stored per-user browser wins if Browser.Supported accepts it. Otherwise the server value
      // is remapped and written back as the new stored choice.
      if (!string.IsNullOrEmpty(selectedBrowser))
      {
        // The diagnostic viewer is used only when the selection is SynapseVX and the web launcher
        // reports SynapseVX installed.
        UseDiagnosticViewer = selectedBrowser.Equals("SynapseVX", StringComparison.CurrentCultureIgnoreCase) && agent.WebLauncher.SynapseVXInstalled;
        if (PlugIn.Helper.Browser.Supported(selectedBrowser, agent.WebLauncher.SynapseVXInstalled))
        {
          settings.Browser = selectedBrowser;
        }
        else
        {
          var item = values["DesktopAgentBrowser"] as string;
          switch (item)
          {
            case "SynapseVX":
              // SynapseVX is picked only when the environment supports it, otherwise Default.
              if (PlugIn.Helper.Browser.Supported("SynapseVX", agent.WebLauncher.SynapseVXInstalled))
              {
                settings.Browser = "SynapseVX";
              }
              else
              {
                settings.Browser = "Default";
              }
              break;
            case "Chrome":
              settings.Browser = "Chrome";
              break;
            case "Edge":
              settings.Browser = "Edge";
              break;
            case "Default":
            default:
              settings.Browser = "Default";
              break;
          }

          // CreateSubKey opens or creates the key, so the fallback is stored even when the key was
          // missing earlier.
          subKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.DesktopAgent, true);
          subKey.SetValue(RegistryValues.DesktopAgent.SelectedBrowser, settings.Browser);
          subKey.Close();
        }
      }
      else
      {
        // With no stored choice, the server browser is used, falling back to "Default" when this
        // environment does not support it.
        UseDiagnosticViewer = settings.Browser.Equals("SynapseVX", StringComparison.CurrentCultureIgnoreCase) && agent.WebLauncher.SynapseVXInstalled;
        if (!PlugIn.Helper.Browser.Supported(settings.Browser, agent.WebLauncher.SynapseVXInstalled))
        {
          settings.Browser = "Default";
        }
      }
    }

    /// <summary>
    /// Retrieve a modeled PlugIn setting. The key identifies the modeled settings referenced for given PlugIn. If refresh is true, forces the modeled settings be refreshed prior to retrieving them.
    /// </summary>
    public Task<dynamic> GetModeledPlugInSettings(string key, Type type, bool refresh = false)
    {
      return Task.Run(() =>
      {
        // A cached entry, null included, is returned once and removed in the finally block, so the
        // following call for that key requests the server again.
        if (modeledPlugInSettings.ContainsKey(key))
        {
          try
          {
            return modeledPlugInSettings[key];
          }
          finally
          {
            modeledPlugInSettings.Remove(key);
          }
        }

        dynamic retVal = null;
        // The URL is built like GetPlugInSettings but from the SchemaSettingsPath app setting.
        string requestPath = new Uri(agent.EnterpriseSession.Urls["Dcm Api"] + ConfigurationManager.AppSettings["SchemaSettingsPath"]).ToString() + "/" + key;
        if (refresh)
        {
          requestPath += "?refresh=true";
        }

        HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, requestPath);
        requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
        requestMessage.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));
        requestMessage.Headers.Add(agent.EnterpriseSession.SignOn.Header.Name, agent.EnterpriseSession.SignOn.Header.Value);
        HttpResponseMessage responseMessage = null;
        try
        {
          responseMessage = ((IEnterpriseSessionInternal)agent.EnterpriseSession).HttpClient.SendAsync(requestMessage).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
        }
        if (responseMessage != null)
        {
          using (responseMessage)
          {
            // With a null type the response is neither read nor deserialized, so null is cached
            // and returned.
            if (type != null)
            {
              using (HttpContent content = responseMessage.Content)
              {
                if (responseMessage.StatusCode == HttpStatusCode.OK)
                {
                  try
                  {
                    string data = content.ReadAsStringAsync().GetAwaiter().GetResult();
                    using (StringReader temp = new StringReader(data))
                    {
                      XmlSerializer serializer = new XmlSerializer(type);
                      retVal = serializer.Deserialize(temp);
                    }
                  }
                  catch (Exception ex)
                  {
                    System.Diagnostics.Trace.TraceError("Error processing settings.\r\n{0}", ex);
                  }
                }
                else
                {
                  string reason = content.ReadAsStringAsync().GetAwaiter().GetResult();
                  if (string.IsNullOrEmpty(reason))
                  {
                    reason = string.Format("GetModeledPlugInSettings returned {0}: {1}", (int)responseMessage.StatusCode, responseMessage.ReasonPhrase);
                  }
                  System.Diagnostics.Trace.TraceError(reason);
                }
              }
            }
          }
        }

        // Always add the object, it could be null - so the next get returns it without fetching again
        modeledPlugInSettings.Add(key, retVal);

        return retVal;
      });
    }
  }
}
