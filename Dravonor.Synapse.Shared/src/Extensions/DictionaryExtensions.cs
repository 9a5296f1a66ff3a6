/*
 * Adds lookup helpers to string-keyed dictionaries that return a fallback instead of throwing on a
 * missing key, plus a case-insensitive key match. Get, GetString and GetInt read through
 * TryGetValue, so a missing key and a key mapped to null give the same result. TryGetMatchedValue
 * first finds the stored key with ContainsMatchedKey, then reads the value under that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravonor.Synapse.Shared.Extensions
{
    public static class DictionaryExtensions
    {
        public static object Get(this IDictionary<string, object> record, string name)
        {
            object value = null;
            record.TryGetValue(name, out value);
            return value;
        }

        public static string GetString(this IDictionary<string, object> record, string name)
        {
            object value = null;
            record.TryGetValue(name, out value);
            // Returns an empty string, not null, for a missing or null value.
            if (value == null)
                return "";
            return value.ToString();
        }

        public static int GetInt(this IDictionary<string, object> record, string name, int defaultValue = 0)
        {
            object value = null;
            record.TryGetValue(name, out value);
            if (value == null)
                return defaultValue;
            // A non-numeric string throws, and a double is rounded to even: 2.5 gives 2 and 3.5
            // gives 4.
            return Convert.ToInt32(value);
        }

        public static bool ContainsMatchedKey<T>(this IDictionary<string, T> record, string key, out string matchedKey)
        {
            // The exact-key check runs first; only on a miss are the keys scanned ignoring case,
            // and when several keys differ only by case the first one in enumeration order wins.
            bool containsKey = record.ContainsKey(key);
            matchedKey = "";
            if (containsKey)
            {
                matchedKey = key;
            }
            else
            {
                foreach (string dictKey in record.Keys.ToList())
                {
                    containsKey = String.Equals(dictKey, key, StringComparison.InvariantCultureIgnoreCase);
                    if (containsKey)
                    {
                        matchedKey = dictKey;
                        break;
                    }
                }
            }
            return containsKey;
        }

        public static bool TryGetMatchedValue<T>(this IDictionary<string, T> record, string key, out T value)
        {
            // Stays default(T) when no key matches.
            value = default(T);
            string matchedKey;
            bool containsKey = record.ContainsMatchedKey(key, out matchedKey);
            if (containsKey) {
                record.TryGetValue(matchedKey, out value);
            }

            return containsKey;
        }
    }
}
