/*
 * Keeps client instances in memory, keyed by execution id and stamped with the time of their last
 * update, and mirrors them to recentSessions.json in the state folder. Init replaces the map with
 * the file's contents, falling back to an empty map on any read failure. Updates insert or replace
 * entries, drop entries older than maxAgeHours, and then have Persist write the remainder. One
 * lock guards the map. Persist serializes under that lock but writes the file outside it.
 */
using Dravonor.Synapse.VxAgent.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dravonor.Synapse.VxAgent.Agent
{
  public static class RecentSessions
  {
    public static readonly double maxAgeHours = 24;
    public static readonly double periodicUpdateIntervalSeconds = 60;

    private static Dictionary<string, Entry> recentSessions = new Dictionary<string, Entry>();
    private static object recentSessionsLock = new object();

    /// <summary>
    /// Filters by age at read time, so entries that have expired but not yet been removed are
    /// hidden. The JSON round trip returns new objects, so callers cannot alter the stored
    /// instances. Results are ordered by Started, oldest first.
    /// </summary>
    public static IList<ClientInstanceInfo> List
    {
      get
      {
        var now = DateTime.Now;
        lock (recentSessionsLock)
        {
          return JsonUtil.ToObject<List<ClientInstanceInfo>>(JsonUtil.AsCompactJsonString(recentSessions.ToList()
            .Where(kvp => now.Subtract(kvp.Value.LastUpdate).TotalHours <= maxAgeHours)
            .Select(kvp => kvp.Value.Instance)
            .OrderBy(instance => instance.Started)));
        }
      }
    }

    /// <summary>
    /// Unlike List, this returns the stored instance itself and applies no age filter. It returns
    /// null for an unknown id.
    /// </summary>
    public static ClientInstanceInfo GetClientInstance(string executionId)
    {
      lock (recentSessionsLock)
      {
        recentSessions.TryGetValue(executionId, out Entry entry);
        return entry?.Instance;
      }
    }

    public static void UpdateInstance(ClientInstanceInfo clientInstanceInfo)
    {
      if (UpdateInstanceDeferPersist(clientInstanceInfo))
      {
        Persist();
      }
    }

    /// <summary>
    /// Writes the file at most once per batch, and only if at least one instance was accepted. An
    /// empty sequence writes nothing.
    /// </summary>
    public static void UpdateInstances(IEnumerable<ClientInstanceInfo> instances)
    {
      bool shouldUpdateFile = false;
      foreach (var instance in instances)
      {
        var updateResult = UpdateInstanceDeferPersist(instance);
        shouldUpdateFile |= updateResult;
      }
      if (shouldUpdateFile)
      {
        Persist();
      }
    }

    /// <summary>
    /// Returns false only for a null or empty execution id. Every other update returns true even
    /// when nothing changed, so each one leads to a write. Expiry uses a strict comparison: an
    /// entry last updated 25 hours ago is removed, while one updated exactly 24 hours ago stays.
    /// </summary>
    private static bool UpdateInstanceDeferPersist(ClientInstanceInfo clientInstanceInfo)
    {
      if (string.IsNullOrEmpty(clientInstanceInfo.ExecutionId))
      {
        // avoid bad data (if it occurs)
        return false;
      }

      var now = DateTime.Now;
      lock (recentSessionsLock)
      {
        if (recentSessions.TryGetValue(clientInstanceInfo.ExecutionId, out Entry entry))
        {
          entry.Instance = clientInstanceInfo;
          entry.LastUpdate = now;
        }
        else
        {
          recentSessions[clientInstanceInfo.ExecutionId] = new Entry(clientInstanceInfo, now);
        }
        // expire
        var expiredKeys = recentSessions.ToList().Where(kvp => now.Subtract(kvp.Value.LastUpdate).TotalHours > maxAgeHours).Select(kvp => kvp.Key).ToList();
        if (expiredKeys.Count > 0)
        {
          foreach (var expiredKey in expiredKeys)
          {
            recentSessions.Remove(expiredKey);
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Entries are keyed by their instance's execution id, so a later duplicate in the file
    /// overwrites an earlier one. The new map is built outside the lock and swapped in under it.
    /// Expired entries read from the file remain until the next update removes them.
    /// </summary>
    public static void Init()
    {
      var filePath = RecentSessionsFilePath;
      var recentSessionsLocal = new Dictionary<string, Entry>();
      try
      {
        foreach (var entry in JsonUtil.ToObject<List<Entry>>(File.ReadAllText(filePath)))
        {
          recentSessionsLocal[entry.Instance.ExecutionId] = entry;
        }
        Log.Debug($"[RecentSessions] initialized {recentSessionsLocal.Count} recent session entries from {filePath}");
      }
      catch (FileNotFoundException)
      {
        Log.Debug($"[RecentSessions] recent sessions file {filePath} does not exist; initializing recent sessions to empty list");
      }
      catch (DirectoryNotFoundException)
      {
        Log.Debug($"[RecentSessions] recent sessions file {filePath} does not exist; initializing recent sessions to empty list");
      }
      catch (Exception e)
      {
        Log.Error($"[RecentSessions] failed reading {filePath}; resetting recent sessions to empty list: {e.Message}");
      }
      lock (recentSessionsLock)
      {
        recentSessions = recentSessionsLocal;
      }
    }

    /// <summary>
    /// Only entries within maxAgeHours are written. A write failure is logged and the in-memory map
    /// is unaffected.
    /// </summary>
    public static void Persist()
    {
      var now = DateTime.Now;
      string json;
      lock (recentSessionsLock)
      {
        json = JsonUtil.AsIndentedJsonString(recentSessions.Select(kvp => kvp.Value)
          .Where(entry => now.Subtract(entry.LastUpdate).TotalHours <= maxAgeHours).ToList());
      }
      var filePath = RecentSessionsFilePath;
      try
      {
        Log.Debug($"[RecentSessions] writing changes to {filePath}");
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        File.WriteAllText(filePath, json);
      }
      catch (Exception e)
      {
        Log.Error($"[RecentSessions] failed writing {filePath}: {e.Message}");
      }
    }

    private static string RecentSessionsFilePath
    {
      get
      {
        return Path.Combine(State.FolderPath, "recentSessions.json");
      }
    }

    private class Entry
    {
      public ClientInstanceInfo Instance { get; set; } = new ClientInstanceInfo();

      public DateTime LastUpdate { get; set; } = DateTime.Now;

      public Entry(ClientInstanceInfo instance, DateTime lastUpdate)
      {
        Instance = instance;
        LastUpdate = lastUpdate;
      }
    }
  }
}
