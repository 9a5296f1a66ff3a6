/*
 * Stores per-plug-in flags in the current user's registry, with one subkey per plug-in name under
 * the PlugIns key. LoadLocallyEnabledPlugIn reads each subkey's Enabled value into a name-to-flag
 * map. The two Save methods write such maps back as DWORD values, creating the PlugIns key and any
 * plug-in subkeys as needed. RenameKey moves a plug-in's subkey, with all its values and nested
 * keys. It copies the subkey through CopyKey and RecurseCopyKey and then deletes the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dravonor.Synapse.Agent.Interfaces;

using Microsoft.Win32;

using PluginInterfaces = Dravonor.Synapse.Agent.PlugIn.Interfaces;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class LocalSettings
    {
        internal static Dictionary<String, Boolean> LoadLocallyEnabledPlugIn(IAgentInternal agent)
        {
            PluginInterfaces.IEnterpriseSettings settings = agent.EnterpriseSession.Settings;

            Dictionary<String, Boolean> locallyEnabledPlugIn = new Dictionary<String, Boolean>();
            // CreateSubKey creates the PlugIns key if it is absent, so a first run yields an empty
            // map rather than skipping the read.
            RegistryKey plugInsKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns);

            if (plugInsKey != null)
            {
                using (plugInsKey)
                {
                    foreach (String name in plugInsKey.GetSubKeyNames())
                    {
                        RegistryKey plugInKey = plugInsKey.OpenSubKey(name);
                        Boolean plugInEnabled = true;

                        if (plugInKey != null)
                        {
                            using (plugInKey)
                            {
                                // A subkey without an Enabled value counts as enabled. A stored
                                // DWORD 0 converts to false and any other number to true.
                                plugInEnabled = System.Convert.ToBoolean(plugInKey.GetValue(RegistryValues.DesktopAgent.Enabled, true));
                                plugInKey.Close();
                            }

                            // Subkeys that fail to open are left out of the map.
                            locallyEnabledPlugIn.Add(name, plugInEnabled);
                        }
                    }

                    plugInsKey.Close();
                }
            }

            return locallyEnabledPlugIn;
        }

        internal static void SaveLocallyEnabledPlugIn(Dictionary<String, Boolean> locallyEnabledPlugIn)
        {
            // An empty map writes nothing and does not even create the PlugIns key.
            if (locallyEnabledPlugIn.Any())
            {
                RegistryKey plugInsKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns);

                if (plugInsKey != null)
                {
                    using (plugInsKey)
                    {
                        foreach (KeyValuePair<string, bool> keyValue in locallyEnabledPlugIn)
                        {
                            RegistryKey plugInKey = plugInsKey.CreateSubKey(keyValue.Key);

                            if (plugInKey != null)
                            {
                                using (plugInKey)
                                {
                                    // Only the Enabled value is written; other values in the
                                    // plug-in's subkey stay as they were.
                                    plugInKey.SetValue(RegistryValues.DesktopAgent.Enabled, keyValue.Value, RegistryValueKind.DWord);
                                    plugInKey.Close();
                                }
                            }
                        }

                        plugInsKey.Close();
                    }
                }
            }
        }

        internal static void SaveManualInvocation(Dictionary<String, Boolean> manualInvocationPlugIns)
        {
            // Follows the same steps as SaveLocallyEnabledPlugIn, but writes the
            // PlugIn.ManualInvocation value instead of Enabled.
            if (manualInvocationPlugIns.Any())
            {
                RegistryKey plugInsKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns);

                if (plugInsKey != null)
                {
                    using (plugInsKey)
                    {
                        foreach (KeyValuePair<String, Boolean> keyValue in manualInvocationPlugIns)
                        {
                            RegistryKey plugInKey = plugInsKey.CreateSubKey(keyValue.Key);

                            if (plugInKey != null)
                            {
                                using (plugInKey)
                                {
                                    plugInKey.SetValue(RegistryValues.PlugIn.ManualInvocation, keyValue.Value, RegistryValueKind.DWord);
                                    plugInKey.Close();
                                }
                            }
                        }

                        plugInsKey.Close();
                    }
                }
            }
        }

        internal static Boolean RenameKey(String currentKey, String newKey)
        {
            Boolean complete = false; 
            RegistryKey plugInsKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns);

            if(plugInsKey != null)
            {
                // A new GUID with its dashes removed and letters upper-cased gives 32 hex
                // characters, a name unlikely to match an existing plug-in subkey.
                String tempkey = System.Guid.NewGuid().ToString().Replace("-","").ToUpper();
                using(plugInsKey)
                {
                    // The copy goes through a temporary key rather than straight to newKey,
                    // because registry names ignore case. For example, renaming "reader" to
                    // "Reader" directly would copy the key onto itself, and the following delete
                    // would then remove the only copy.
                    CopyKey(plugInsKey, currentKey, tempkey);

                    plugInsKey.DeleteSubKeyTree(currentKey);

                    CopyKey(plugInsKey, tempkey, newKey);

                    plugInsKey.DeleteSubKeyTree(tempkey);

                    plugInsKey.Close();

                    // complete is true whenever the PlugIns key could be opened. Errors in the
                    // copy or delete steps surface as exceptions, not as false.
                    complete = true; 
                }
            }
            return complete;
        }

        /// <summary>
        /// Always returns true. It creates newKey under plugInsKey and fills it from currentKey,
        /// which is opened read-only because it is only read.
        /// </summary>
        internal static Boolean CopyKey(RegistryKey plugInsKey, String currentKey, String newKey)
        {
            //Create your new Key
            RegistryKey registryKey = plugInsKey.CreateSubKey(newKey);

            //Recursive copy code here
            RecurseCopyKey(plugInsKey.OpenSubKey(currentKey), registryKey);

            return true; 
        }

        /// <summary>
        /// Copies depth-first. First every value of currentKey is copied with its original kind, so
        /// DWORDs stay DWORDs. Then each subkey is created under newKey and the method recurses
        /// into it. Values of the same name already in newKey are overwritten.
        /// </summary>
        internal static void RecurseCopyKey(RegistryKey currentKey, RegistryKey newKey)
        {
            //Copy all the values of this Key
            foreach (String valueName in currentKey.GetValueNames())
            {
                Object objValue = currentKey.GetValue(valueName);
                RegistryValueKind valKind = currentKey.GetValueKind(valueName);
                newKey.SetValue(valueName, objValue, valKind);
            }

            foreach (String subKeyName in currentKey.GetSubKeyNames())
            {
                RegistryKey currentSubKey = currentKey.OpenSubKey(subKeyName);
                RegistryKey newSubKey = newKey.CreateSubKey(subKeyName);

                RecurseCopyKey(currentSubKey, newSubKey);
            }
        }
    }
}
