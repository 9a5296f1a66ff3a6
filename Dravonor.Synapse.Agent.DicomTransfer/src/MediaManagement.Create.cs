// Provides DICOM media handling methods to the Agent for display at the workstation.

using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Dynamic;
using System.IO;
using System.Net.Http;
using IdentityModel.Client;
using Dravonor.Synapse.Std.Api.Helper;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    /// <summary>
    /// Provides DICOM media handling methods to the Agent for display at the workstation.
    /// </summary>
    internal sealed partial class MediaManagement : PlugInBase, IPlugIn, IDisposable, IPlugInConfiguration
    {
        /// <summary>
        /// Populate the content of the "Synapse Add Media" section from the remote SynapseAddMedia folder.
        /// </summary>
        /// <param name="synMediaFolderPath">Path to "Synapse Add Media" folder.</param>
        /// <param name="bRemoteFolderNotFound">Is the remote "SynapseAddMedia" folder not found?</param>
        /// <param name="bIgnore">Should the comparison be ignored?</param>
        /// <param name="strResult">Error message</param>
        /// <returns>true if succeed; otherwise false.</returns>
        private bool PopulateLocalSynAddMediaContent(out string synMediaFolderPath,
                                                     out bool bRemoteFolderNotFound,
                                                     out bool bIgnore,
                                                     out string strResult)
        {
            strResult = "";
            bIgnore = false;
            bool bNoChangeDetected = false;
            bRemoteFolderNotFound = false;
            string strMessage = "";

            // Path.GetPathRoot of the system directory yields the system drive root, for example
            // "C:\" for "C:\Windows\system32". The folder constant is appended directly, so the
            // local media folder sits at the top of that drive.
            string strRootPath = Path.GetPathRoot(Environment.SystemDirectory);
            synMediaFolderPath = strRootPath + STR_SYNADDMEDIA_FOLDER;
            // Host and scheme are both checked before anything touches the disk. On failure the
            // detail goes only to the log, and the caller receives the generic extra-content
            // message in strResult.
            string strHost = GetHost();
            if (string.IsNullOrWhiteSpace(strHost))
            {
                strMessage = string.Format(STR_HOST_INVALID);
                LogMessage(strMessage);
                strResult = m_strExtraContentMessage;
                return false;
            }

            string strScheme = GetScheme();
            if (string.IsNullOrWhiteSpace(strScheme))
            {
                strMessage = string.Format(STR_SCHEME_INVALID);
                LogMessage(strMessage);
                strResult = m_strExtraContentMessage;
                return false;
            }

            // folderExists is captured before the folder is created and is passed on to
            // CopySynAddMediaContFile. A folder that already existed gets its control file
            // compared with the remote one, while a folder created just now skips that comparison
            // and is filled straight away.
            bool folderExists = Directory.Exists(synMediaFolderPath);
            if (!folderExists)
            {
                try 
                {     // Making sure the folder is existing
                    Directory.CreateDirectory(synMediaFolderPath);
                }
                catch (Exception ex)
                {
                    strMessage = string.Format(STR_CREATE_EXTRA_CONTENT_DIR_EXCEPTION, synMediaFolderPath, ex.ToString(), '"', "\n");
                    LogMessage(strMessage);
                    strResult = m_strExtraContentMessage;
                    return false;
                }
            }

            // Two forms of the same path are kept. The backup has no trailing separator and is the
            // one given to Directory.Delete and CreateDirectory. The form with a trailing
            // backslash is the one file names are appended to, for example "C:\X" + "\" + "a.txt".
            string synMediaFolderPathBackup = synMediaFolderPath;
            synMediaFolderPath = synMediaFolderPath + "\\";


            // Set up HTTP client
            using (HttpClient client = new System.Net.Http.HttpClient())
            {
                try
                {
                    // Security token (if used)
                    if (SupportSSO)
                    {
                        // The bearer token and user agent are set once on this client. The same
                        // client is then reused for the root query, the control file, the file
                        // list and every file download.
                        client.SetBearerToken(GetAccessToken());
                    }
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(STR_USER_AGENT);

                    // Get the remote root for extra content folder.
                    string strUrl = string.Format(STR_EXTRA_CONTENT_ROOT_URL, strScheme, strHost);
                    // Step one asks the server for the remote root path as a JSON string. An empty
                    // body or an empty root sets bRemoteFolderNotFound and returns true, so there
                    // is nothing to sync and no local file is written or removed.
                    string strRemoteRoot = null;
                    try
                    {
                        string strResponse = null;
                        Task<string> res1 = client.GetStringAsync(strUrl);
                        // Result blocks until the request completes, and request failures arrive
                        // wrapped in an AggregateException. That is why the catch below prefers
                        // the inner exception's message.
                        strResponse = res1.Result;
                        if (string.IsNullOrWhiteSpace(strResponse))
                        {
                            strRemoteRoot = null;
                        }
                        else
                        {
                            strRemoteRoot = JsonConvert.DeserializeObject<string>(strResponse);
                        }

                        if (string.IsNullOrWhiteSpace(strRemoteRoot))
                        {
                            bRemoteFolderNotFound = true;
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        strMessage = string.Format(STR_ADD_EXTRA_CONTENT_EXCEPTION, ex?.InnerException?.Message ?? ex.Message, "\n");
                        LogMessage(strMessage);
                        strResult = m_strExtraContentMessage;
                        return false;
                    }

                    // Step two fetches the remote control file and compares it with the local
                    // copy. It may clear the local folder and write the new control file before
                    // any other file is downloaded.
                    if (!CopySynAddMediaContFile(client, strScheme, strHost, strRemoteRoot, synMediaFolderPath, folderExists, out bIgnore, out bNoChangeDetected, out strMessage))
                    {
                        return false;
                    }

                    // bIgnore means the server asked to skip syncing. bNoChangeDetected means the
                    // control file matches the local copy byte for byte, so the existing local
                    // files are kept. In both cases the file list is never requested.
                    if (bIgnore || bNoChangeDetected)
                    {
                        return true;
                    }

                    try
                    {
                        // Step three requests the list of remote files, a JSON array of full
                        // remote paths. An empty body is treated like an ignore request and
                        // returns success without downloading anything.
                        string strUrlForList = string.Format(STR_EXTRA_CONTENT_FILE_LIST_URL, strScheme, strHost);
                        Task<string> res = client.GetStringAsync(strUrlForList);
                        string strResponse = res.Result;
                        if (string.IsNullOrWhiteSpace(strResponse))
                        {
                            bIgnore = true;
                            return true;
                        }
                        int nFileCount = 0;

                        IList<string> exArray = JsonConvert.DeserializeObject<IList<string>>(strResponse);
                        foreach (string item in exArray)
                        {
                            // Items are skipped by a case-insensitive suffix match. The control
                            // file is among them because step two has already written it locally.
                            string strItemLowerCase = item.ToLower();
                            if (strItemLowerCase.EndsWith("thumbs.db") || strItemLowerCase.EndsWith("web.config") || strItemLowerCase.EndsWith(STR_SYNADDMEDIA_FILE.ToLower()))
                            {
                                continue;
                            }

                            // The length of the remote root is passed so the helper can strip that
                            // prefix from each item. For example, with root "R\" (length 2), item
                            // "R\sub\a.dcm" becomes "sub\a.dcm" under the local folder.
                            if (!DownloadFileToSynAddMediaCont(client, strScheme, strHost, item, strRemoteRoot.Length, synMediaFolderPath, out strMessage))
                            {
                                // One failed download wipes and recreates the local folder, which
                                // also removes the control file written in step two. On the next
                                // call the control file can no longer be read, so the comparison
                                // fails and the whole content is fetched again instead of a
                                // partial set being accepted.
                                try
                                {
                                    Directory.Delete(synMediaFolderPathBackup, true);
                                    Directory.CreateDirectory(synMediaFolderPathBackup);
                                }
                                catch (Exception ex)
                                {
                                    strMessage = string.Format(STR_CANNOT_DELETE_FOLDER, synMediaFolderPathBackup, ex.Message, "\n", "\"");
                                    LogMessage(strMessage);
                                    strResult = m_strExtraContentMessage;
                                }
                                return false;
                            }
                            ++nFileCount;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors while requesting or deserializing the list, or thrown by the
                        // helper, get the same cleanup as a failed download, so no half-filled
                        // folder remains.
                        strMessage = string.Format(STR_ADD_EXTRA_CONTENT_EXCEPTION, ex.Message, "\n");
                        LogMessage(strMessage);
                        strResult = m_strExtraContentMessage;
                        try
                        {
                            Directory.Delete(synMediaFolderPathBackup, true);
                            Directory.CreateDirectory(synMediaFolderPathBackup);
                        }
                        catch (Exception exc)
                        {
                            strMessage = string.Format(STR_CANNOT_DELETE_FOLDER, synMediaFolderPathBackup, exc.Message, "\n", "\"");
                            LogMessage(strMessage);
                            strResult = m_strExtraContentMessage;
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // The outer catch covers failures in obtaining the token or setting headers,
                    // which happen before any inner handler applies.
                    strMessage = string.Format(STR_ADD_EXTRA_CONTENT_EXCEPTION, ex.Message, "\n");
                    LogMessage(strMessage);
                    strResult = m_strExtraContentMessage;
                    return false;
                }
            }   // End Using
            // This is reached only after every listed file that was not skipped has been
            // downloaded.
            return true;
        }

        /// <summary>
        /// Download the remote file to the local "Synapse Add Media" folder.
        /// </summary>
        /// <param name="strScheme">Agent server scheme.</param>
        /// <param name="strHost">Agent server name.</param>
        /// <param name="strRemoteFile">Remote file name.</param>
        /// <param name="nRemoteRootLength">The remote "SynapseAddMedia" folder path length.</param>
        /// <param name="synMediaFolderPath">Local "Synapse Add Media" folder path.</param>
        /// <param name="strResult">Error message.</param>
        /// <returns>true if succeed; otherwise false.</returns>
        private bool DownloadFileToSynAddMediaCont(HttpClient client,
                                                   string strScheme,
                                                   string strHost,
                                                   string strRemoteFile,
                                                   int nRemoteRootLength,
                                                   string synMediaFolderPath,
                                                   out string strResult)
        {
            strResult = "";

            // The local target is the local folder plus the remote path minus the remote root
            // prefix. If the remote path is shorter than the root, Substring throws, and the
            // exception surfaces in the caller's catch, which clears the folder.
            string strLocalFile = synMediaFolderPath + strRemoteFile.Substring(nRemoteRootLength);
            // Both paths are made absolute, so any ".." segments are resolved before comparing.
            // The base gets a trailing separator so that "C:\Media" does not match
            // "C:\MediaOther\x". A target outside the base is logged and returned as a failure,
            // which makes the caller wipe the folder.
            string strBaseFull = Path.GetFullPath(synMediaFolderPath);
            if (!strBaseFull.EndsWith("\\") && !strBaseFull.EndsWith("/"))
            {
                strBaseFull += "\\";
            }
            string strLocalFull = Path.GetFullPath(strLocalFile);
            if (!strLocalFull.StartsWith(strBaseFull, StringComparison.OrdinalIgnoreCase))
            {
                LogMessage(string.Format(STR_CANNOT_DOWNLOAD_FILE, strLocalFile, "The file path is outside the media folder.", "\""));
                strResult = m_strExtraContentMessage;
                return false;
            }
            // From here on the normalized absolute path is used for both the folder and the file.
            strLocalFile = strLocalFull;
            string strLocalDir = Path.GetDirectoryName(strLocalFile);

            // CreateDirectory builds any missing nested subfolders of the target and does nothing
            // when they already exist.
            try
            {
                // make sure the subfolders are created
                Directory.CreateDirectory(strLocalDir);
            }
            catch (Exception ex)
            {
                LogMessage(string.Format(STR_CANNOT_CREATE_FOLDER, strLocalDir, ex.Message, "\n", "\""));
                strResult = m_strExtraContentMessage;
                return false;
            }
            try
            {
                // The entire remote path is escaped as one data string, so separators and spaces
                // are percent-encoded and the path travels as a single URL component in the
                // retrieval URL.
                string strRemoteFileEncoded = Uri.EscapeDataString(strRemoteFile);
                string strFileRetrivalURL = string.Format(STR_EXTRA_CONTENT_GET_FILE, strScheme, strHost, strRemoteFileEncoded);
                // The whole file is buffered in memory and then written with File.Create, which
                // replaces any existing file with the same name.
                Task<byte[]> res = client.GetByteArrayAsync(strFileRetrivalURL);
                byte[] ba = res.Result;
                using (FileStream fs = File.Create(strLocalFile))
                {
                    fs.Write(ba, 0, ba.Length);
                    fs.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Request and write failures are both logged with the local path, and the method
                // returns false so the caller can clear the folder.
                LogMessage(string.Format(STR_CANNOT_DOWNLOAD_FILE, strLocalFile, ex.Message, "\""));
                strResult = m_strExtraContentMessage;
            }
            return false;
        }

        /// <summary>
        /// Copy the SynAddMedia.txt file from remote "SynapseAddMedia" folder to local "Synapse Add Media" folder.
        /// </summary>
        /// <param name="client">HTTP client.</param>
        /// <param name="strScheme">The scheme (http or https).</param>
        /// <param name="strHost">The host name or IP address.</param>
        /// <param name="strRemoteRoot">The remote "SynapseAddMedia" folder path.</param>
        /// <param name="synMediaFolderPath">The local "Synapse Add Media" folder path.</param>
        /// <param name="bSynMediaFolderExisted">Is the local "Synapse Add Media" folder existing?</param>
        /// <param name="bIgnore">Should the result be ignored?</param>
        /// <param name="bNoChangeDetected">Is the SynAddMedia.txt unchanged?</param>
        /// <param name="strResult">Error message.</param>
        /// <returns>true if succeed; otherwise false.</returns>
        private bool CopySynAddMediaContFile(HttpClient client, 
                                             string strScheme,
                                             string strHost,
                                             string strRemoteRoot,
                                             string synMediaFolderPath,
                                             bool bSynMediaFolderExisted,
                                             out bool bIgnore,
                                             out bool bNoChangeDetected,
                                             out string strResult)
        {
            bIgnore = false;
            bNoChangeDetected = false;
            strResult = "";

            try
            {
                // The control file's remote path is the remote root plus the file name constant,
                // escaped the same way as the individual file downloads.
                string strRemoteDataFile = Uri.EscapeDataString(strRemoteRoot + STR_SYNADDMEDIA_FILE);
                string strFileRetrivalURL = string.Format(STR_EXTRA_CONTENT_GET_FILE, strScheme, strHost, strRemoteDataFile);
                Task<byte[]> res2 = client.GetByteArrayAsync(strFileRetrivalURL);
                byte[] remoteContent = res2.Result;
                // A null body counts as an ignore request, and the local folder is left as it is.
                if (remoteContent == null)
                {
                    bIgnore = true;
                    return true;
                }
                string strContent = System.Text.Encoding.UTF8.GetString(remoteContent);
                // A control file whose text starts with the exact, case-sensitive letters IGNORE
                // tells the agent to skip syncing. The length check keeps Substring from throwing
                // on contents shorter than six characters.
                if (strContent.Length >= "IGNORE".Length && strContent.Substring(0, 6) == "IGNORE")
                {
                    bIgnore = true;
                    return true;
                }

                // The caller passes synMediaFolderPath with a trailing backslash, so the file name
                // can be appended directly.
                string strLocalFile = synMediaFolderPath + STR_SYNADDMEDIA_FILE;
                // The file will be replaced only when changes are detected
                if (bSynMediaFolderExisted)
                {
                    // Local Synapse AddMedia Content exists.
                    try
                    {
                        // The bytes are compared directly: different lengths mean changed, and
                        // equal lengths are checked byte by byte. A missing or unreadable local
                        // file throws, and the empty catch sends control on to the wipe below.
                        byte[] localContent = File.ReadAllBytes(strLocalFile);
                        bool bSame = false;
                        if (remoteContent.Length == localContent.Length)
                        {
                            bSame = true;
                            for (int i = 0; i < localContent.Length; ++i)
                            {
                                if (remoteContent[i] != localContent[i])
                                {
                                    bSame = false;
                                    break;
                                }
                            }
                        }

                        if (bSame)
                        {
                            bNoChangeDetected = true;
                            return true;
                        }
                        string strOldLocalContent = System.Text.Encoding.UTF8.GetString(localContent);
                    }
                    catch (Exception)
                    {
                        // Something unusual, delete the local folder and populate it again.
                    }

                    // Dropping the last character removes the trailing backslash the caller added,
                    // giving the folder path. Deleting and recreating the folder ensures no file
                    // from earlier content survives into the new set.
                    string synMediaFolderPathBackup = synMediaFolderPath.Substring(0, synMediaFolderPath.Length - 1);
                    try
                    {
                        Directory.Delete(synMediaFolderPathBackup, true);
                        Directory.CreateDirectory(synMediaFolderPathBackup);
                    }
                    catch (Exception ex)
                    {
                        LogMessage(string.Format(STR_CANNOT_DELETE_FOLDER, synMediaFolderPathBackup, ex.Message, "\n", "\""));
                        strResult = m_strExtraContentMessage;
                        return false;
                    }
                }

                try
                {
                    // The control file is written before any other content. If a later download
                    // fails, the caller deletes it together with the folder, so the next
                    // comparison cannot report a match.
                    using (FileStream fs = File.Create(strLocalFile))
                    {
                        fs.Write(remoteContent, 0, remoteContent.Length);
                        fs.Close();
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogMessage(string.Format(STR_CANNOT_CREATE_FILE, strLocalFile, ex.Message, "\n", "\""));
                    strResult = m_strExtraContentMessage;
                    return false;
                }
            }
            catch(Exception ex)
            {
                // Any failure while fetching the control file, for example the request throwing,
                // is logged as the file being missing, and the method returns false.
                LogMessage(string.Format(STR_SYNADDMEDIA_MISSING, strHost, ex.Message, "\n", "\""));
                strResult = m_strExtraContentMessage;
            }
            return false;
        }

        /// <summary>
        /// Prepares the selected studies for a media fileset and sends the response to the Agent.
        /// </summary>
        /// <param name="strMessage">Not used.</param>
        private void Create(string strMessage)
        {
            // Every value read after the DONE label is initialized here, because the goto
            // statements jump over the later assignments and C# requires these locals to be
            // definitely assigned at DONE.
            string strHost = "";
            string strMsg = "";
            string strUrl = "";
            string strUrlRes = "";
            bool bResult = false;
            string strErrMsg = "";
            string strCulture = "";
            string strCurrentCulture = "";

            // Note how these two values map into the response built at DONE: strTemp becomes
            // progressMessage, and strProgressMessage becomes userErrorMessage.
            string strTemp = GetLocalizedString(STR_PROCESSING_SELECTED_ITEMS);
            string strProgressMessage = m_strPrepareFilesetMessage;
            // The selection, index, length and fileset counters are cleared first, so nothing from
            // a previous request can leak into this one.
            m_objs = null;
            ResetCurrentIndex();
            ResetCurrentLength();

            m_nTotalMediaFilesets = 0;
            m_nCurrentMediaFileset = 0;

            ///////////////////////////////////////////////////////////////////
            // Create the SynapseMediaHandler class
            if (!CreateSynapseMediaManagement())
            {
                // When the handler cannot be created, the error text is only recorded here.
                // Execution skips the else block and reaches DONE, where the error is stored and
                // the response is built.
                strErrMsg = string.Format(STR_CANNOT_INSTANTIATE_SMH);
            }
            else
            {
                // Validate the SynapseMediaHandler class.
                if (m_oSMEx == null)
                {
                    strErrMsg = string.Format(STR_INVALID_SMH);
                    LogMessage(strErrMsg);
                    goto DONE;
                }

                try
                {   // Display localized strings
                    // SetCurrentCulture returns a string. An empty or blank result means failure,
                    // in which case the library's last error decides which message is shown and
                    // logged.
                    strCulture = m_oAgent.I18N.Culture;
                    strCurrentCulture = SetCurrentCulture(strCulture);
                    if (string.IsNullOrWhiteSpace(strCurrentCulture))
                    {
                        string strLocalError = m_oSMEx.GetLastErrorMessage();
                        if ("" == strLocalError)
                        {
                            SetErrorMessage(string.Format(STR_CANNOT_SET_CULTURE, strCulture, "\""));
                        }
                        else
                        {
                            SetErrorMessage(string.Format(STR_SET_CULTURE_EXCEPTION, strCulture, "\n", strLocalError, "\""));
                        }
                        strErrMsg = GetErrorMessage();
                        LogMessage(strErrMsg);
                        goto DONE;
                    }

                    // Analyze results
                    JObject o = null;
                    bool bConverted = false;
                    try
                    {
                        // A result starting with "{" is parsed as a JSON status. Any other text is
                        // itself taken as an error. If parsing fails, the generic prepare-fileset
                        // message becomes the error and is handled in the non-JSON branch below.
                        if (strCurrentCulture.StartsWith("{"))
                        {
                            o = JObject.Parse(strCurrentCulture);
                            bConverted = true;
                        }
                        else
                        {   // This message would either be an error string or simply empty
                            strErrMsg = strCurrentCulture;
                        }
                    }
                    catch (Exception)
                    {
                        strErrMsg = m_strPrepareFilesetMessage;
                    }
                    if (bConverted)
                    {
                        // Something unusual. No localization!
                        if (string.IsNullOrEmpty(strErrMsg) && !o.Value<bool>("operationSucceeded"))
                        {
                            // When the JSON status reports failure, its userErrorMessage (or the
                            // generic message if that is empty) is stored for display. Its
                            // errorMessage is unescaped and logged separately.
                            strErrMsg = (string)o["userErrorMessage"];
                            if (string.IsNullOrEmpty(strErrMsg))
                            {
                                strErrMsg = m_strPrepareFilesetMessage;
                            }
                            SetErrorMessage(strErrMsg);
                            strErrMsg = (string)o["errorMessage"];
                            if (!string.IsNullOrEmpty(strErrMsg))
                            {
                                strErrMsg = UnescapeJson(strErrMsg);
                                LogMessage(strErrMsg);
                            }
                            goto DONE;
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(strErrMsg))
                        {
                            // No localization
                            SetErrorMessage(strErrMsg);
                            LogMessage(strErrMsg);
                            goto DONE;
                        }
                    }

                    strCurrentCulture = "";     // Reset to empty string
                }
                catch (Exception ex)
                {
                    // The outer catch covers failures reading the agent's culture or setting it,
                    // outside the JSON handling above.
                    strErrMsg = string.Format(STR_SET_CULTURE_EXCEPTION, strCulture, "\n", ex.Message, "\"");
                    LogMessage(strErrMsg);
                    goto DONE;
                }
                // Extract arguments!
                if (!ProcessSelectionData())
                {
                    // If the selection data cannot be processed, the request stops before any
                    // staging folder or network access.
                    strErrMsg = string.Format(STR_SELECTION_DATA_INVALID);
                    LogMessage(strErrMsg);
                    goto DONE;
                }

                ///////////////////////////////////////////////////////////////////
                // Get staging folder.
                string strStaging = "";
                try
                {
                    // The staging folder comes from the media handler library. An exception or an
                    // empty string stops the request, and in the empty case the library's own last
                    // error is logged too.
                    strStaging = m_oSMEx.GetStagingFolder();
                }
                catch (Exception ex)
                {
                    strErrMsg = string.Format(STR_GET_TEMP_PATH_EXCEPTION, ex.ToString(), "\n");
                    LogMessage(strErrMsg);
                    goto DONE;
                }

                if ("" == strStaging)
                {
                    strErrMsg = string.Format(STR_TEMP_PATH_INVALID);
                    LogMessage(strErrMsg);
                    LogMessage(m_oSMEx.GetLastErrorMessage());
                    goto DONE;
                }
                
                // A trailing separator is added so later concatenation forms valid paths, for
                // example "D:\Temp" becomes "D:\Temp\".
                if (!strStaging.EndsWith("\\") && !strStaging.EndsWith("/"))
                {   // Add slash to the end of the path!
                    strStaging += "\\";
                }

                ///////////////////////////////////////////////////////////////////
                // Set processing path.
                if (!SetProcessingPath(strStaging))
                {
                    strErrMsg = string.Format(STR_PROC_PATH_INVALID);
                    LogMessage(strErrMsg);
                    goto DONE;
                }

                ///////////////////////////////////////////////////////////////////
                // Get Adjunct Properties, validate them, and save them to our
                // DicomImage class.
                using (HttpClient client = new System.Net.Http.HttpClient())
                {
                    string strScheme = "";
                    string strDataObjectRetrievalURL = "";
                    string strGetStudiesURLParams = "";

                    strMsg = "";
                    // Here only an exactly empty host, scheme or retrieval URL is rejected before
                    // the request URL is built.
                    strHost = GetHost();
                    if ("" == strHost)
                    {
                        strErrMsg = string.Format(STR_HOST_INVALID);
                        LogMessage(strErrMsg);
                        goto DONE;
                    }

                    strScheme = GetScheme();
                    if ("" == strScheme)
                    {
                        strErrMsg = string.Format(STR_PROTOCOL_INVALID);
                        LogMessage(strErrMsg);
                        goto DONE;
                    }

                    strDataObjectRetrievalURL = GetRetrieveURL();
                    if ("" == strDataObjectRetrievalURL)
                    {
                        strErrMsg = string.Format(STR_RETRIEVE_URL_INVALID);
                        LogMessage(strErrMsg);
                        goto DONE;
                    }

                    // The retention setting is cast to int and written as decimal text for the
                    // query parameters.
                    string strRetentionValue = string.Format("{0}", (int)RetentionValue);
                    if ("" == strRetentionValue)
                    {
                        strErrMsg = string.Format(STR_RETENTION_VALUE_INVALID);
                        LogMessage(strErrMsg);
                        goto DONE;
                    }

                    // The selected study IDs are joined with commas, for example "12,34". Together
                    // with the retention value and scheme they form the query, which is combined
                    // with host and retrieval path into strUrl. strUrl is kept even on failure
                    // because the response reports it.
                    string strIDs = GetSelectedStudies(',');
                    if ("" == strIDs)
                    {
                        strErrMsg = string.Format(STR_STUDY_ID_STRING_INVALID);
                        LogMessage(strErrMsg);
                        goto DONE;
                    }

                    strGetStudiesURLParams = string.Format(STR_GET_DICOM_OBJECTS_URL_PARAMS, strRetentionValue, strScheme, strIDs);
                    strUrl = string.Format(STR_FQDN_GET_DICOM_OBJECTS_URL, strScheme, strHost, strDataObjectRetrievalURL, strGetStudiesURLParams);
                    string strRes = "";

                    // Get the dicom images
                    try
                    {   // Security token (if used)
                        if (SupportSSO)
                        {
                             client.SetBearerToken(GetAccessToken());
                        }
                        client.DefaultRequestHeaders.UserAgent.ParseAdd(STR_USER_AGENT);
                        Task<string> res = client.GetStringAsync(strUrl);
                        strRes = res.Result;
                        // Only an exactly empty body counts as no properties here. A body of "[]"
                        // yields an empty array, caught by the length check below, and "null"
                        // deserializes to null, caught just after parsing.
                        if ("" == strRes)
                        {
                            strErrMsg = string.Format(STR_NO_PROPERTIES) + "  URL = " + strUrl;
                            LogMessage(strErrMsg);
                            goto DONE;
                        }
                    }
                    catch (Exception ex)
                    {
                        strErrMsg = string.Format(STR_GET_PROPERTIES_EXCEPTION, ex?.InnerException?.Message ?? ex.Message, "\n");
                        LogMessage(strErrMsg + "\nGetStringAsync URL: " + strUrl + "\n");
                        goto DONE;
                    }

                    try
                    {   // Parse the results
                        m_objs = JsonConvert.DeserializeObject<DicomImage[]>(strRes);
                        if (null == m_objs)
                        {   // No dataobject is found
                            strErrMsg = string.Format(STR_NO_PROPERTIES);
                            LogMessage(strErrMsg);
                            goto DONE;
                        }

                        // Validate the results
                        foreach (DicomImage info in m_objs)
                        {
                            // Each returned DicomImage is validated. An exception from any one of
                            // them aborts the whole request through the catch below.
                            ValidateDicomProperties(info);
                        }
                    }
                    catch (Exception ex)
                    {
                        strErrMsg = string.Format(STR_GET_PROPERTIES_EXCEPTION, ex?.InnerException?.Message ?? ex.Message, "\n");
                        LogMessage(strErrMsg + "\nDeserializing JSON response for URL: " + strUrl + "\n");
                        goto DONE;
                    }


                    ///////////////////////////////////////////////////////////////////
                    // Check to see whether or not there are qualified objects to process.
                    int nLength = m_objs.GetLength(0);
                    if (0 == nLength)
                    {
                        strErrMsg = string.Format(STR_NO_ITEMS);
                        LogMessage(strErrMsg);
                        goto DONE;
                    }

                    ///////////////////////////////////////////////////////////////////
                    // Increment the current index for the number of entries returned.
                    SetCurrentLength((uint)nLength);
                    // There is no going back from here.
                }   // End Using

                // This is the point of no return.  Everything before this can fail.
                // Once we return true we will no longer expect error messages anymore!
                bResult = true;
            }   // SMH
            
        DONE:
            // if bResults is true then everything went as expected.
            // if bResults is false, then something went wrong and both data obejcts
            // need to be cleared.
            if (!bResult)
            {
                // On failure the error is stored, and the objects, index, length and media fileset
                // are all cleared, so no later command works from a half-prepared selection.
                SetErrorMessage(strErrMsg);
                m_objs = null;
                ResetCurrentIndex();
                ResetCurrentLength();
                ClearMediaFileset();
            }

            // We generate the output such that we provide the URL regardless of the outcome of the processing.
            strUrl = EscapeJson(strUrl);
            strErrMsg = EscapeJson(strErrMsg);
            strTemp = EscapeJson(strTemp);
            strProgressMessage = EscapeJson(strProgressMessage);
            strMsg = string.Format(@"{{
    ""operationSucceeded"": {0},
    ""totalItems"": {1},
    ""errorMessage"": ""{2}"",
    ""progressMessage"" : ""{3}"",
    ""userErrorMessage"" : ""{4}"",
    ""url"": ""{5}""
}}
", bResult ? "true" : "false", GetCurrentLength(), strErrMsg, strTemp, strProgressMessage, strUrl);

            ///////////////////////////////////////////////////////////////////
            // Invoke the agent to run SynapseMediaManagement
            // Also, any error messages from the SMH library is captured in this section!
            strUrlRes = "";
            try
            {
                // The library turns the status JSON into the reply under the CreateMediaFileset
                // name. A JSON reply has its userErrorMessage localized in place and its
                // errorMessage logged, then is reserialized. A non-JSON reply is forwarded
                // unchanged.
                strUrlRes = m_oSMEx.CreateResponse("CreateMediaFileset", strMsg);
                if (strUrlRes.StartsWith("{"))
                {
                    JObject lm = JObject.Parse(strUrlRes);
                    string strUrMsg2 = (string)lm["userErrorMessage"];
                    strUrMsg2 = GetLocalizedString(strUrMsg2);
                    // If the reply has no userErrorMessage, there is no token for Replace to act
                    // on. The resulting exception sends the generic prepare-fileset message
                    // instead.
                    lm["userErrorMessage"].Replace(strUrMsg2);
                    strErrMsg = (string)lm["errorMessage"];
                    if (!string.IsNullOrEmpty(strErrMsg))
                    {
                        strErrMsg = UnescapeJson(strErrMsg);
                        LogMessage(strErrMsg);
                    }

                    strUrlRes = lm.ToString();
                }
            }
            catch (Exception ex)
            {
                // Any failure building or post-processing the reply falls back to the generic
                // prepare-fileset message, so the agent still receives an answer.
                strErrMsg = string.Format(STR_PREPARE_FILESET_EXCEPTION, ex.ToString(), "\n");
                LogMessage(strErrMsg);
                strUrlRes = m_strPrepareFilesetMessage;
            }
            // The acknowledgement is sent on every path, success or failure, so the agent always
            // gets a reply to the create request.
            base.Agent.MessageHandler.SendMessageAsync(strUrlRes, "Std.DicomTransfer.Media.Create_ACK");
        }

        /// <summary>
        /// All clinical numbers received from FIR is of form "9999..". Localize that.
        /// </summary>
        /// <param name="strNumber">A SWC from FIR starting with 9s</param>
        /// <returns>Localized SWC based on locale</returns>
        private string FormatLocalNumber(string strNumber)
        {
            string strRslt = "";

            // create _SMHEx object.
            if (!CreateSynapseMediaManagement())
            {
                // If the media handler cannot be created, the input is returned unformatted.
                return strNumber;
            }

            try
            {
                //Initialize localized display string with localization on SynapseMediaManagement library.
                strRslt = m_oSMEx.FormatNumber(strNumber);
            }
            catch (Exception)
            {   //set it to no formatting
                strRslt = strNumber;
            }
            return strRslt;
        }

        /// <summary>
        /// All clinical numbers received from FIR is of form "9999..". Localize that. Send the response in a message
        /// </summary>
        /// <param name="strNumber">A SWC from FIR starting with 9s</param>
        private void FormatNumber(string strNumber)
        {
            string strRslt = "";

            strRslt = FormatLocalNumber(strNumber); //Even on error formatlocalnumber will just return number if no localization. So send that.

            // The result goes back under the FormatNumber acknowledgement topic, mirroring how
            // Create replies with its own acknowledgement.
            base.Agent.MessageHandler.SendMessageAsync(strRslt, "Std.DicomTransfer.Media.FormatNumber_ACK");
        }
    }
}
