/*
 * Keeps recent timing samples per host in memory and persists them to an XML file under the common
 * application data folder. AddSample creates a StatArray of Size entries for a new host and marks
 * the data dirty. GetAverage, GetMinValue and MostRecent read that data, returning 0 for an
 * unknown host. A timer calls SaveData every SaveTimer milliseconds, and Dispose stops the timer
 * and saves once more. LoadData replays the file through AddSample, and every dictionary access
 * goes through accessLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dravonor.Synapse.Agent.Model;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Shared.Collections;
namespace Dravonor.Synapse.Agent.Helper
{
  internal class HttpStatistics: IHttpStatistics
  {
    private static string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse\DesktopAgent\HttpStatistics.xml");
    private System.Threading.Timer timer;
    public bool Dirty { get; private set; }
    public int Size { get; set; } = 10;
    public long SaveTimer { get; set; } = 10000; // 10 Second save
    object accessLock = new object();
    private Dictionary<string, StatArray> data = new Dictionary<string, StatArray>();

    public HttpStatistics()
    {
      // The timer reads SaveTimer here, so changing that property later does not alter the
      // interval. A change to Size affects only hosts added afterwards.
      timer = new System.Threading.Timer(SaveDataTimer, null, SaveTimer, SaveTimer);
    }

    public long GetAverage(string host)
    {
      long result = 0;
      lock (accessLock)
      {
        data.TryGetValue(host, out var stats);
        if (stats != null)
        {
          result = stats.Average;
        }
      }
      return result;
    }

    public long GetMinValue(string host)
    {
      long result = 0;
      lock (accessLock)
      {
        data.TryGetValue(host, out var stats);
        if (stats != null)
        {
          result = stats.Min;
        }
      }
      return result;
    }


    public long MostRecent(string host)
    {
      long result = 0;
      lock (accessLock)
      {
        data.TryGetValue(host, out var stats);
        if (stats != null)
        {
          result = stats.Last;
        }
      }
      return result;
    }

    public void AddSample(string host, long sample)
    {
      lock (accessLock)
      {
        data.TryGetValue(host, out var stats);
        if (stats == null)
        {
          stats = new StatArray(Size);
          data.Add(host, stats);
        }
        stats.Set(sample);
        Dirty = true;
      }
    }

    public void LoadData()
    {
      if (File.Exists(path))
      {
        lock (accessLock)
        {
          try
          {
            var systemData = XmlSupport.ReadFromXmlFile<StatisticData>(path);
            foreach (var host in systemData.Hosts)
            {
              foreach (var sample in host.Data.Split(new char[] { ',' }))
              {
                // AddSample takes accessLock again, which Monitor allows on the same thread. A
                // read or number error stops loading but keeps the samples already added.
                AddSample(host.Name, Convert.ToInt64(sample));
              }
            }
          }
          catch (Exception)
          {
          }
        }
      }
    }

    public void SaveData()
    {
      StatisticData save = null;
      lock (accessLock)
      {
        if (Dirty && data.Count > 0)
        {
          save = new StatisticData();
          foreach (var hostData in data)
          {
            save.Hosts.Add(new Host() { Name = hostData.Key, Data = string.Empty });
            var sampleData = hostData.Value.GetData();
            var samples = string.Empty;
            foreach (var sample in sampleData)
            {
              // Only positive samples are written, e.g. stored values 120, 0, 95 give "120,95".
              if (sample > 0)
              {
                samples = samples + sample.ToString() + ",";
              }
            }
            save.Hosts[save.Hosts.Count - 1].Data = samples.TrimEnd(new char[] { ',' });
          }
          Dirty = false;
        }
      }

      // The file is written outside the lock, so disk I/O does not block AddSample. Dirty has
      // already been cleared at this point.
      if (save != null)
      {
        XmlSupport.WriteToXmlFile(save, path);
      }
    }


    public void Dispose()
    {
      timer?.Dispose();
      timer = null;
      SaveData();
    }

    void SaveDataTimer(object state)
    {
      SaveData();
    }

  }
}
