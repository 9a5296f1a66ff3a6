using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml;
using Dravonor.Synapse.Shared.Http;

namespace Dravonor.Synapse.Agent.i18n
{
    /// <summary>
    /// Loads and caches locale culture translations
    /// </summary>
    public static class Cultures
    {
        public static string Location { get; set; }
        public static string Module { get; set; } = "SDA";
        //locale header for request cache validation
        public const string LocaleHeader = "LastModified";

        public static Lazy<bool> CacheTranslations { get; set; } = new Lazy<bool>(GetCacheTranslationsSetting);
        //offline i18n culture strings
        public static List<string> OfflineCultures { get; private set; } = new List<string>();

        //offline i18n cache folder location
        public static string CacheFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse\i18n");
        public static Dictionary<string, Dictionary<string, string>> Translations { get; private set; } = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Load locale culture translations
        /// </summary>
        /// <param name="culture"></param>
        public static void LoadCulture(ThreadSafeHttpClient httpClient, string culture)
        {
            // A culture already in Translations is skipped, unless caching is on and it was loaded
            // only from disk; then it is fetched again so the server can confirm or replace it.
            if (!Translations.Any(item => item.Key == culture) || (CacheTranslations.Value && OfflineCultures.Any(item => item == culture)))//revalidate cultures only loaded from cache
            {
                string url = Location + @"/" + culture + @"/" + Module;

                //internally cache & use i18n result
                if (CacheTranslations.Value)
                {
                    //remote response data
                    string remoteData = "";

                    string fileLocation = FindCultureFile(culture);
                    //local stored cache file ETag value
                    string eTag = string.IsNullOrEmpty(fileLocation) ? "" : GetETag(fileLocation, culture);

                    // The stored version is sent as the LocaleHeader value; Get returns the
                    // server's version, or the same value back on NotModified, or empty when the
                    // request failed.
                    string eTagData = Get(httpClient, url, culture, eTag, out remoteData);
                    // Both values empty means no usable response, so nothing is touched and any
                    // translations already held stay as they are.
                    if (!string.IsNullOrEmpty(eTagData) || !string.IsNullOrEmpty(remoteData))
                    {
                        //if ETags match then no new content is expected, if offline then just load the cache file only once
                        if (eTag == eTagData && !string.IsNullOrEmpty(eTag))
                        {
                            //already loaded from cache
                            if (OfflineCultures.Any(item => item == culture))
                            {
                                //cached once - allow retry again
                                OfflineCultures.Remove(culture);
                                // The culture was already parsed from this same file at startup,
                                // so it is not parsed again. Removing it from OfflineCultures
                                // stops later calls from revalidating it.
                                return;
                            }

                            try
                            {
                                XmlDocument doc = new System.Xml.XmlDocument();
                                doc.Load(fileLocation);
                                ParseXml(doc, culture);

                            }
                            catch (Exception exc)
                            {
                                Trace.TraceError(exc.ToString());
                            }
                        }
                        else //cache a remote translation
                        {
                            // From here on the culture counts as fresh from the server. If parsing
                            // fails below, it stays removed and the cache file becomes the only
                            // source.
                            OfflineCultures.Remove(culture);
                            //remove existing culture translations
                            Translations.Remove(culture);

                            //update cache
                            try
                            {
                                //parse remote culture data (exception means parsing error)
                                ParseXmlString(remoteData, culture);

                                //remove any previous locales
                                RemoveCultureFromStorage(culture);

                                //save updated cache
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(remoteData);
                                // The version is put into the file name as
                                // Module_culture_version.xml, so GetETag can read it back later.
                                // For example, SDA_de-DE_v7.xml gives "v7".
                                fileLocation = Cultures.CacheFolder + @"//" + Module + "_" + culture + "_" + eTagData + ".xml";
                                doc.Save(fileLocation);
                            }
                            catch (Exception exc)
                            {
                                // The remote data is parsed before the old cache files are
                                // deleted. So if the XML is bad, the previous file still exists
                                // and can be loaded here.
                                Trace.TraceError($"An exception occured while loading remote {culture} culture. Trying using offline culture.\r\n {exc}");

                                //fall back to the cached culture file
                                try
                                {
                                    XmlDocument doc = new System.Xml.XmlDocument();
                                    doc.Load(fileLocation);
                                    ParseXml(doc, culture);
                                }
                                catch (Exception)
                                {
                                    //special case for SDA if no en-US is available then fallback to internal strictly used en-US strings
                                    if (culture.Equals("en-us", StringComparison.InvariantCultureIgnoreCase) && !Translations.ContainsKey(culture))
                                    {
                                        Trace.TraceError($"An exception occured while loading offline {culture} culture. Falling back to internal en-US strings.");
                                        // An empty en-US table makes the culture count as loaded,
                                        // so Translate returns keys unchanged instead of fetching
                                        // again.
                                        Translations.Add(culture, new Dictionary<string, string>());
                                    }
                                }
                            }//try/catch             
                        }//else e-tag
                    }//data
                }
                else //just use the i18n response
                {
                    string data = "";
                    // The request carries no version header, so the server always sends the full
                    // content; the returned version is ignored.
                    Get(httpClient, url, culture, null, out data);
                    if (!string.IsNullOrEmpty(data))
                    {
                        try
                        {
                            ParseXmlString(data, culture);
                        }
                        catch (Exception exc)
                        {
                            Trace.TraceError(exc.ToString());
                        }
                    }
                }
            }//add
        }//loadculture

        /// <summary>
        /// Load Offline culture
        /// </summary>
        /// <param name="culture"></param>
        /// <returns></returns>
        public static bool LoadOfflineCulture(string culture)
        {
            // With caching off, nothing is read from disk and the culture stays unloaded.
            if (CacheTranslations.Value)
            {
                string fileLocation = FindCultureFile(culture);
                if (!string.IsNullOrEmpty(fileLocation))
                {
                    //read from cache
                    XmlDocument doc = new System.Xml.XmlDocument();
                    // Unlike LoadCulture, nothing here catches exceptions, so an unreadable cache
                    // file throws to the caller.
                    doc.Load(fileLocation);
                    ParseXml(doc, culture);
                    //only loaded locally - no telling if anything has changed - can be called a few times
                    OfflineCultures.Add(culture);
                    return true;
                }
            }
            return false;
        }

        public static void ParseXmlString(string xmlString, string culture)
        {
            XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(xmlString);
            ParseXml(doc, culture);
        }

        public static void ParseXml(XmlDocument doc, string culture)
        {
            //get all description & translation pairs
            XmlNodeList nodes = doc.GetElementsByTagName("t");
            if (nodes != null && nodes.Count > 0)
            {
                // The old table is dropped as soon as any <t> element exists. If a duplicate key
                // then throws, the culture is left with no translations at all.
                Translations.Remove(culture);

                //set translation dictionary to use
                Dictionary<string, string> table = new Dictionary<string, string>();

                foreach (XmlNode node in nodes)
                {
                    //find description & translation pair e.g. <t><d>description</d><l>translated string</l></t>
                    string description = "";
                    string translation = "";
                    foreach (XmlNode text in node.ChildNodes)
                    {
                        if (text.Name == "d")
                        {
                            description = text.InnerText;
                        }
                        else if (text.Name == "l")
                        {
                            translation = text.InnerText;
                        }
                    }
                    //add as key-value
                    if (!String.IsNullOrEmpty(description) && !String.IsNullOrEmpty(translation))
                    {
                        try
                        {
                            table.Add(description, translation);
                        }
                        catch (Exception ex)
                        {
                            // A duplicate description makes the whole document fail, which
                            // LoadCulture treats as a parse error and then falls back to the
                            // cache.
                            throw new Exception("Unable to add key \"" + description + "\", " + ex.Message);
                        }
                    }
                }//foreach

                //add each culture translation unique keys to table
                if (table.Count > 0)
                {
                    Translations.Add(culture, table);
                }
            }
        }//ParseCultureNode

        #region Web
        static private string Get(ThreadSafeHttpClient httpClient, string url, string culture, string lastModified, out string outData)
        {
            string data = "";
            string eTag = "";
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
            request.Headers.AcceptCharset.Add(new StringWithQualityHeaderValue("utf-8"));

            HttpResponseMessage response = null;
            if (!String.IsNullOrEmpty(lastModified))
            {
                request.Headers.Add(LocaleHeader, lastModified);
            }


            try
            {
                // Send failures (bad URI, network) are swallowed, and the method returns empty
                // data and an empty version.
                response = httpClient.SendAsync(request).GetAwaiter().GetResult();
            }
            catch (Exception)//uri
            {
            }

            if (response != null)
            {
                using (response)
                {
                    using (HttpContent content = response.Content)
                    {
                        //OK
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            try
                            {
                                data = content.ReadAsStringAsync().GetAwaiter().GetResult();
                            }
                            catch (Exception exc)
                            {
                                Trace.TraceError("Error processing settings.\r\n{0}", exc);
                            }
                            IEnumerable<string> values;
                            // The version comes from the same custom header used in the request,
                            // not from the standard ETag header.
                            if (response.Headers.TryGetValues(LocaleHeader, out values) && values.Count() > 0)
                            {
                                eTag = values.First();
                            }
                        }
                        else if (response.StatusCode == HttpStatusCode.NotModified)
                        {
                            //not modified then ETag is unchanged
                            eTag = lastModified;
                        }
                        else
                        {
                            string responseData = content.ReadAsStringAsync().GetAwaiter().GetResult();
                            if (String.IsNullOrEmpty(responseData))
                            {
                                //create status msg
                                responseData = String.Format("Get culture {0} returned {1}: {2}", culture, (int)response.StatusCode, response.ReasonPhrase);
                            }
                            Trace.TraceError(responseData);
                        }
                    }//content
                }//response
            }//response != null
            outData = data;
            return eTag;
        }//Get

        public static bool GetCacheTranslationsSetting()
        {
            //SDA reads this internally from the SETTINGS query and from the i18n query as well
            try
            {
                // A missing setting gives null, and Convert.ToBoolean(null) is false, so caching
                // is on by default; unparsable text throws and also enables caching.
                return !Convert.ToBoolean(ConfigurationManager.AppSettings["DoNotCacheTranslations"]);
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.TraceWarning("DoNotCacheTranslations option should be true of false");
                return true;
            }
        }
        #endregion

        /// <summary>
        /// Gets the ETag from an offline culture file
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public static string GetETag(string filePath, string culture)
        {
            // Removing the prefix leaves only the version part of the file name; a file whose name
            // doesn't match the pattern gives back the whole name.
            return Path.GetFileNameWithoutExtension(filePath).Replace(Module + "_" + culture + "_", "");
        }

        /// <summary>
        /// Find the curreent cache offline culture locale file location
        /// </summary>
        /// <param name="culture"></param>
        /// <returns></returns>
        private static string FindCultureFile(string culture)
        {
            string pattern = $"{Module}_{culture}_*.xml";
            DirectoryInfo localeFolder = new DirectoryInfo(Cultures.CacheFolder);
            // If the folder doesn't exist, GetFiles throws, and LoadCulture does not catch it.
            FileInfo[] localeFile = localeFolder.GetFiles(pattern);
            if (localeFile.Count() <= 0)
            {
                return "";
            }
            // Normally only one file per module and culture exists, because the save path deletes
            // older ones first; if more exist, the first one returned is used.
            return localeFile[0].FullName;
        }

        /// <summary>
        /// Remove all cultures from storage
        /// </summary>
        /// <param name="culture"></param>
        private static void RemoveCultureFromStorage(string culture)
        {
            string pattern = $"{Module}_{culture}_*.xml";
            DirectoryInfo localeFolder = new DirectoryInfo(Cultures.CacheFolder);
            foreach (FileInfo cacheFile in localeFolder.GetFiles(pattern))
            {
                File.Delete(cacheFile.FullName);
            }
        }
    }//Cultures class 
}//namespace Dravonor.Synapse.Agent.i18n
