/*
 * Builds the agent's settings by turning a default Config into a JSON object, merging the optional
 * config.json found beside the service assembly into it, and converting the merged object back
 * into a Config. After that, any "/CODEBASE_HOSTNAME/" segment in the dashboard socket URL is
 * replaced, ignoring case, with the host taken from the CODEBASE registry value. The smaller
 * classes are settings holders whose property initializers supply the defaults that the merge
 * starts from.
 */
using Dravonor.Synapse.VxAgent.Util;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Dravonor.Synapse.VxAgent.Agent
{
  public class CollectorsConfig
  {
    public PeriodicCollectorConfig StaticInfo { get; set; } = new PeriodicCollectorConfig();
    public PeriodicCollectorConfig IpAddresses { get; set; } = new PeriodicCollectorConfig();
    public PeriodicCollectorConfig ClientStatus { get; set; } = new PeriodicCollectorConfig();
  }

  public class DashboardServiceRetryConnectionConfig
  {
    public int InitialDelayMs { get; set; }
    public int MaxDelayMs { get; set; }
  }

  public class PeriodicCollectorConfig
  {
    public CollectorType Type { get; set; }
    public bool Enabled { get; set; }
    public double? Period { get; set; }
  }

  public class VacServerConfig
  {
    public string PipeName { get; set; } = "";
  }

  public static class ExceptionExtensions
  {
    /// <summary>
    /// Joins the messages outermost first with "; ", so an exception "A" wrapping "B" gives "A; B".
    /// Reassigning e only changes the local copy of the reference.
    /// </summary>
    public static string DeepMessage(this Exception e)
    {
      string message = e.Message;
      while (e.InnerException != null)
      {
        message += "; " + e.InnerException.Message;
        e = e.InnerException;
      }
      return message;
    }
  }

  public class Config
  {
    public static string DefaultConfigFilePath { get; } = JsonUtil.ServiceAssemblyDirectoryFile("./config.json");

    public DashboardServiceConfig DashboardService { get; set; } = new DashboardServiceConfig
    {
      SocketIoUrl = new Uri("wss://CODEBASE_HOSTNAME/dashboard-service"),
      RetryConnection = new DashboardServiceRetryConnectionConfig
      {
        InitialDelayMs = 1000,
        MaxDelayMs = 15000
      }
    };

    /// <summary>
    /// A field initializer, so the machine-local "vacPipeName" lookup runs for every new Config,
    /// including the default instance built inside Load.
    /// </summary>
    public VacServerConfig VacServer = new VacServerConfig
    {
      PipeName = LocalStorage.Machine.GetString("vacPipeName") ?? "com.belbevel.synapse.vac.pipe"
    };

    public CollectorsConfig Collectors { get; set; } = new CollectorsConfig
    {
      StaticInfo = new PeriodicCollectorConfig
      {
        Type = CollectorType.StaticInfo,
        Enabled = true,
        Period = 600,
      },
      IpAddresses = new PeriodicCollectorConfig
      {
        Type = CollectorType.IpAddresses,
        Enabled = true,
        Period = 60,
      },
      ClientStatus = new PeriodicCollectorConfig
      {
        Type = CollectorType.ClientStatus,
        Enabled = true,
        Period = 15
      }
    };

    public int PendingCommandUpdatePeriodMs = 60000;

    public override string ToString()
    {
      return JsonUtil.AsIndentedJsonString(this);
    }

    /// <summary>
    /// Makes only the first Load in the process log the config path, so repeated reloads do not
    /// repeat the message.
    /// </summary>
    private static bool loggedConfigPath = false;

    /// <summary>
    /// The defaults object is built first so that keys absent from the file keep their default
    /// values. The async file read is blocked on here. The URL is expanded after conversion, so a
    /// URL given in the file is expanded as well.
    /// </summary>
    public static Config Load()
    {
      var defaultJObject = JsonUtil.JObjectFromObject(new Config());

      var configFilePath = DefaultConfigFilePath;
      if (!loggedConfigPath)
      {
        loggedConfigPath = true;
        Log.Debug($"config file path: {configFilePath}");
      }

      if (File.Exists(configFilePath))
      {
        var jobject = JsonUtil.LoadJObjectFromFile(configFilePath).GetAwaiter().GetResult();
        JsonUtil.MergeJObject(defaultJObject, jobject);
      }

      var result = JsonUtil.ToObject<Config>(defaultJObject);
      result.DashboardService.SocketIoUrl = ExpandDashboardServiceUrl(result.DashboardService.SocketIoUrl);
      return result;
    }

    private static Uri CodebaseUri
    {
      get
      {
        Uri result = null;

        var value = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Brilanix Medical Systems USA\\Synapse\\SynapseUpdateManagerEx", "CODEBASE", null) ??
           Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Brilanix Medical Systems USA\\Synapse\\Workstation", "CODEBASE", null);

        var valueString = value as string;
        if (valueString != null)
        {
          try
          {
            result = new Uri(valueString);
          }
          catch
          {
            Log.Error($"Unable to parse Synapse CODEBASE registry value as a URL: {valueString}");
          }
        }
        else
        {
          Log.Error($"Unable to read Synapse CODEBASE registry value: {value}");
        }

        return result ?? new Uri("http://localhost");
      }
    }

    private static Uri ExpandDashboardServiceUrlNullable(Uri url)
    {
      if (url == null)
      {
        return null;
      }
      return ExpandDashboardServiceUrl(url);
    }

    private static Uri ExpandDashboardServiceUrl(Uri url)
    {
      if (matchCodebaseHostname.IsMatch(url.ToString()))
      {
        var codebaseUri = CodebaseUri;
        var hostname = codebaseUri.Host;
        var codebaseUrl = url.ToString();
        codebaseUrl = matchCodebaseHostname.Replace(codebaseUrl, $"/{hostname}/");
        url = new Uri(codebaseUrl);
      }
      return url;
    }

    private static Regex matchCodebaseHostname = new Regex("/CODEBASE_HOSTNAME/", RegexOptions.IgnoreCase);
  }

  public class DashboardServiceConfig
  {
    public Uri SocketIoUrl { get; set; } = new Uri("ws://localhost");
    public DashboardServiceRetryConnectionConfig RetryConnection { get; set; } = new DashboardServiceRetryConnectionConfig();
  }
}
