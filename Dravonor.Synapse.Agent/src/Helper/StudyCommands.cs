/*
 * Looks up studies by accession number through a Workflow Engine REST service and drives the
 * viewer's clinical context and browser launches for those studies. A lookup fetches the user's
 * data sources, runs a worklist query to obtain a session, retrieves the matching records for that
 * session, and picks one record, preferring the home data source. ChangeStudy builds on that
 * lookup. It pushes context keys straight to a viewer that answers the heartbeat, and otherwise
 * opens the study URL in a browser. The impersonation properties are state shared between calls:
 * GetSecureImpersonationTicket stores a ticket that the next OpenStudy appends to its URL and then
 * clears. The remaining commands post messages through the agent's message handler or start an
 * external prefetch process.
 */
namespace Dravonor.Synapse.Agent.Helper
{
    using Dravonor.Synapse.Agent.Interfaces;
    using Dravonor.Synapse.Agent.PlugIn;
    using Dravonor.Synapse.Agent.PlugIn.Helper;
    using Dravonor.Synapse.Agent.PlugIn.Interfaces;
    using Dravonor.Synapse.Agent.PlugIn.Models;
    using Dravonor.Synapse.Helper.Model;
    using Dravonor.Synapse.Shared.Models;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Http;

    /// <summary>
    /// Every Workflow Engine call carries the sign-on access token as a Bearer header. All HTTP
    /// calls block the calling thread except the patient-history prefetch, which runs
    /// asynchronously.
    /// </summary>
    internal class StudyCommands : IStudyCommands
    {
        /// <summary>
        /// Gives access to the session URLs, sign-on data, clinical context store, web launcher and
        /// message handler. It is protected so that derived classes can reuse it.
        /// </summary>
        protected IAgent agent;

        /// <summary>
        /// The one-argument GetSecureImpersonationTicket sets this only for the length of its call
        /// and resets it to empty afterwards. The parameterless overload reads it.
        /// </summary>
        public string SecuredImpersonationUserId { get; set; } = string.Empty;

        /// <summary>
        /// Filled by GetSecureImpersonationTicket(userId) and consumed by the next OpenStudy, which
        /// appends it to the URL and then resets it to empty, so each ticket serves one launch.
        /// </summary>
        public string SecuredImpersonationTicket { get; set; } = string.Empty;

        /// <summary>
        /// Must be non-blank, together with the user id, or no ticket request is sent and the
        /// ticket stays empty.
        /// </summary>
        public string InstanceName { get; set; } = string.Empty;

        private string Culture = "en-US";  // Culture.DEFAULT_CULTURE returns "en" instead of "en-US"

        internal StudyCommands(IAgent agent)
        {
            this.agent = agent;
        }

        /// <summary>
        /// Returns null when nothing matches or when any exception is thrown (it is logged), so
        /// callers must check for null. Passing dataSources lets a caller reuse one
        /// /DataSource/ForUser fetch across several lookups, as ChangeStudy and SetComparisons do.
        /// </summary>
        public StudyInfo GetStudyByAccession(string accessionNumber, string dataSource = null, List<DataSource> dataSources = null)
        {
            StudyInfo result = null;
            try
            {
                // The response of this GET is discarded, so only the request is made here. Any
                // exception it throws ends the lookup through the catch blocks below.
                WarmProxyCacheForUser();

                List<string> targetDataSources = null;
                // Stays empty when a data source is given explicitly, so the selection loop then
                // has no home data source to prefer.
                string homeDataSource = string.Empty;

                // We're not given an explicit data source
                if (String.IsNullOrWhiteSpace(dataSource))
                {
                    // The data sources are fetched here only when the caller did not supply them.
                    dataSources = dataSources ?? ExecuteDataSource();
                    targetDataSources = dataSources?.Select(d => d.Name).ToList();

                    // find out what the home data source is from that list
                    foreach (DataSource ds in dataSources)
                    {
                        if (ds.IsHomeDataSource)
                        {
                            homeDataSource = ds.Name;
                            break;
                        }
                    }
                }
                else
                {
                    // explicitly search only one data source as specified
                    targetDataSources = new List<string> { dataSource };
                }

                // Filters risStudyEUID with the "match" operator on the trimmed accession number
                // across the target data sources. The server's SessionID and NumResults feed the
                // retrieve request that follows.
                var queryRequest = new WorklistQueryRequest()
                {
                    Culture = Culture,
                    WorklistType = WorklistType.Worklist,
                    TargetDataSources = targetDataSources,
                    Filters = new List<ListFilter>(new[]
                    {
                        new ListFilter() { Column = "risStudyEUID", Operator = "match", Value = accessionNumber.Trim() }
                    }),
                };

                var queryResult = ExecuteWorklistQueryRequest(queryRequest);

                // Offset 0 and Length equal to NumResults ask for every matching row in one page
                // within the query's session. A failed query yields an empty result object rather
                // than null, so the retrieve is still sent with that object's default values.
                var retrieveRequest = new WorklistRetrieveRequest
                {
                    SessionID = queryResult.SessionID,
                    Sorts = new List<ListSort>(),
                    Filters = queryRequest.Filters,
                    Offset = 0,
                    Length = queryResult.NumResults,
                    TargetDataSources = targetDataSources,
                    WorklistType = WorklistType.Worklist
                };

                // Records are ordered by displayTimestamp with Direction -1, and the fallback in
                // the loop below takes whichever record comes first in that order.
                retrieveRequest.Sorts.Add(new ListSort() { Column = "displayTimestamp", Direction = -1 });

                var retrieveResult = ExecuteRetrieve(retrieveRequest);

                // All right we found those we need, now lets identify the correct study to use given the home data source 
                if (retrieveResult != null && retrieveResult.Records.Count > 0)
                {
                    // The chosen record is mapped into StudyInfo. A missing image count becomes 0,
                    // the timestamp is written in the "o" round-trip format or left empty, a
                    // missing status code becomes empty, IsVna comes from DataSourceType, and
                    // IsValidForARReport becomes the string "true" or "false" for use as a context
                    // value.
                    Dravonor.Synapse.Shared.Models.Study chosenStudy = null;
                    // The first record from the home data source wins, and otherwise the first
                    // record is kept. For example, with records [A from "ds2", B from "ds1"] and
                    // home "ds1", A is first stored as the fallback, then B matches and is chosen.
                    foreach (Dravonor.Synapse.Shared.Models.Study s in retrieveResult.Records)
                    {
                        // does this study match the home data source?
                        if (s.DataSource == homeDataSource)
                        {
                            chosenStudy = s;
                            break;
                        }   

                        // store this as a fallback
                        if (chosenStudy == null)
                            chosenStudy = s;
                    }
                    // OK! found the search results now lets map some items over
                    result = new StudyInfo
                    {
                        AccessionNumber = chosenStudy.RisStudyEUID,
                        InternalPatientID = chosenStudy.PatientUuid,
                        ExternalPatientID = chosenStudy.ExternalPatientID,
                        FullName = chosenStudy.PatientFullName,
                        StudyId = chosenStudy.InstanceEUID,
                        StudyImageCount = chosenStudy.StudyImageCount ?? 0,
                        ProcedureCode = chosenStudy.ProcedureCode,
                        ProcedureDescription = chosenStudy.ProcedureDescription,
                        VisitClass = chosenStudy.VisitClass,
                        Modality = chosenStudy.ProcedureModality,
                        PrimaryLocation = chosenStudy.PrimaryLocName,
                        StudySiteName = chosenStudy.StudySiteName,
                        DataSource = chosenStudy.DataSource,
                        StudyTimeStamp = chosenStudy.DisplayTimestamp?.ToString("o") ?? string.Empty,
                        StudyUid = chosenStudy.studyUID,
                        StudyStatusCode = chosenStudy.StudyStatusCD?.ToString() ?? string.Empty,
                        IsValidForAR = chosenStudy.IsValidForAR,
                        IsVna = chosenStudy.DataSourceType == DsType.Vna,
                        IsValidForARReport = chosenStudy.IsValidForArReport
                            ? "true"
                            : "false",
                        Status = chosenStudy.Status
                    };
                }
            }
            catch (HttpResponseException h)
            {
                // Only the message is logged for HttpResponseException, while any other exception
                // is logged in full. In both cases the method returns null.
                Trace.TraceError(h.Message);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }

            return result;
        }

        public void StatusChange(string accessionNumber, string status, string siteName = null)
        {
            // Published under the "Dcm.DictationAPI.StatusChanged" message name. A null siteName
            // is sent as an empty string, and accessionNumber must not be null because it is
            // trimmed.
            string messageData = JsonConvert.SerializeObject(new
            {
                SiteName = siteName ?? "", // In most cases, the siteName will be null
                AccessionNumber = accessionNumber.Trim(),
                Status = status,
                CallType = "internal"
            });

            agent.MessageHandler.SendMessage(messageData, "Dcm.DictationAPI.StatusChanged");
        }

        /// <summary>
        /// Sends the same payload shape as StatusChange and differs only in the message name.
        /// </summary>
        public void ReportClosed(string accessionNumber, string status, string siteName = null)
        {
            string messageData = JsonConvert.SerializeObject(new
            {
                SiteName = siteName ?? "", // In most cases, the siteName will be null
                AccessionNumber = accessionNumber.Trim(),
                Status = status,
                CallType = "internal"
            });

            agent.MessageHandler.SendMessage(messageData, "Dcm.DictationAPI.ReportClosed");
        }

        public void SetCurrentReport(string accessionNumber)
        {
            // The payload is the bare trimmed accession string, not JSON.
            agent.MessageHandler.SendMessage(accessionNumber.Trim(), "Dcm.DictationAPI.AccessionNumbers");
        }

        /// <summary>
        /// Data sources are fetched once here and shared by the lookup and the history prefetch.
        /// When the lookup fails, the current study context is closed instead.
        /// </summary>
        public virtual void ChangeStudy(string accessionNumber, bool autoWinLogin = true, string dataSource = null)
        {
            accessionNumber = accessionNumber.Trim();

            var dataSources = ExecuteDataSource();

            StudyInfo studyInfo = GetStudyByAccession(accessionNumber, dataSource, dataSources);

            if (studyInfo != null)
            {
                Trace.TraceInformation($"StudyCommand.ChangeStudy:  Switching to study {accessionNumber}");

                // 1.) Is the viewer connected to this proxy (via heartbeat)? 
                // 2.) Is the signed on user the same as the last user?
                string heartbeat = agent.EnterpriseSession.LastUserName == agent.EnterpriseSession.SignOn.TokenUsername
                    ? agent.EnterpriseSession.ClinicalContext.GetClinicalContext("###HEARTBEAT###", "Viewer", 2000)
                    : string.Empty;
                // The heartbeat is requested only when LastUserName equals the token username.
                // When the users differ, or the viewer returns an empty heartbeat, the study is
                // opened through the browser instead of through context keys.
                if (!String.IsNullOrEmpty(heartbeat))
                {
                    // The returned task is not awaited, so the history queries run while the
                    // context keys below are set. Their errors are logged inside
                    // PrefetchPatientHistory.
                    PrefetchPatientHistory(studyInfo.InternalPatientID, studyInfo.StudyUid, studyInfo.DataSource, dataSources);

                    // Serialize a few of the simple string values we will need to send
                    string serStudyData = JsonConvert.SerializeObject(new
                    {
                        studyInstanceUid = studyInfo.StudyId,
                        currentDataSource = studyInfo.DataSource,
                        isValidForARReport = studyInfo.IsValidForAR
                    });
                    // The patient UUID travels together with its data source as one JSON string
                    // value.
                    string serPatientUuid = JsonConvert.SerializeObject(new
                    {
                        currentPatientUuid = studyInfo.InternalPatientID,
                        dataSource = studyInfo.DataSource
                    });
                    string serModality = JsonConvert.SerializeObject(new
                    {
                        modality = studyInfo.Modality,
                        status = studyInfo.Status
                    });

                    // Send the key/value pairs we need to change the global studies in the viewer
                    List<SetClinicalContextData> cpUpdates = new List<SetClinicalContextData>
                    {
                        new SetClinicalContextData { Key = "aiThinklogUid", Operation="_NO_BROADCAST", Value = "" },
                        new SetClinicalContextData { Key = "currentStudyData", Operation = "_NO_BROADCAST", Value = serModality },
                        new SetClinicalContextData { Key = "isViewerFocus", Operation = "_NO_BROADCAST", Value = "true" },
                        new SetClinicalContextData { Key = "pjType", Operation = "_NO_BROADCAST", Value = "PowerJacket" },
                        new SetClinicalContextData { Key = "isValidForArReport", Operation = "_NO_BROADCAST", Value = studyInfo.IsValidForARReport},
                        new SetClinicalContextData { Key = "CurrentDataSource", Operation = "_NO_BROADCAST", Value = studyInfo.DataSource},
                        new SetClinicalContextData { Key = "accessionNumber", Operation = "_NO_BROADCAST", Value = accessionNumber},
                        new SetClinicalContextData { Key = "blockF8F9", Operation = "_NO_BROADCAST", Value = "false"},
                        new SetClinicalContextData { Key = "currentPatientUuid", Operation = "_NO_BROADCAST", Value = serPatientUuid},
                        new SetClinicalContextData { Key = "currentStudyUid", Operation = "_NO_BROADCAST", Value = studyInfo.StudyUid },
                        new SetClinicalContextData { Key = "currentStudyUuid", Operation = "StudyChange", Value = serStudyData }
                    };

                    agent.EnterpriseSession.ClinicalContext.RemoveClinicalContexts("isStudySearch", "Viewer");
                    // isStudySearch is removed before the batch is set. In the batch only
                    // currentStudyUuid carries the "StudyChange" operation, and it comes last,
                    // after every "_NO_BROADCAST" key.
                    agent.EnterpriseSession.ClinicalContext.SetClinicalContexts(cpUpdates.ToArray(), "Viewer");
                }
                else
                {
                    // It's not already connected to the viewer, we need to open/pop one open for the user
                    OpenStudy(accessionNumber, autoWinLogin, dataSource);
                }
            }
            else
            {
                // Something is wrong, log it and close the study
                Trace.TraceError($"StudyCommand.ChangeStudy: Workflow Engine request failed. Unable to validate study therefore study {accessionNumber} will not be opened.");
                // Virtual, so an override in a derived class changes what happens on a failed
                // lookup as well.
                CloseStudy();
            }
        }

        /// <summary>
        /// Writes a JSON array of {id, dataSource} objects to the comparedStudyUuids context key.
        /// Accessions that cannot be found are dropped without notice, and an empty input writes
        /// "[]".
        /// </summary>
        public void SetComparisons(string[] comparisons)
        {
            List<object> compList = new List<object>();

            // grab the datasources 
            List<DataSource> dataSources = ExecuteDataSource();

            // get the accession number
            string accessionNumber = agent.EnterpriseSession.ClinicalContext.GetClinicalContext("accessionNumber", "Viewer");

            foreach (string accession in comparisons)
            {
                // Exact string comparison, so a comparison value that differs from the current
                // accession only by whitespace is not skipped.
                if (accession == accessionNumber)
                {  
                    // Don't add the primary accesion number to the comparison list
                    continue;
                }

                // We need to get the studies one at a time and grab the data sources. If this becomes a performance
                // issue we can cache the studies at some point.
                StudyInfo studyInfo = GetStudyByAccession(accession, null, dataSources);
                if (studyInfo != null)
                {
                    compList.Add(
                        new 
                        {
                            id = studyInfo.StudyId,
                            dataSource = studyInfo.DataSource
                        }
                    );
                }
            }

            var cppVal = JsonConvert.SerializeObject(compList);
            agent.EnterpriseSession.ClinicalContext.SetClinicalContext("comparedStudyUuids", cppVal, "Viewer", null);
        }

        public void OpenViewer(bool autoWinLogin)
        {
            // The DCM Service URL is concatenated without a separator, so it has to end with its
            // own slash.
            var url = agent.EnterpriseSession.Urls["DCM Service"] + "Viewer";

            ((IAgentInternalEx)agent).WebLauncher.Browse(url, autoWinLogin);
        }

        public void LogOut()
        {
            // Logout is requested as a message with an empty payload.
            agent.MessageHandler.SendMessage("", "COMMANDS_LOGOUT");

        }

        /// <summary>
        /// For example, accession "A123" with dataSource "Main Site", no ticket and a non-VX
        /// browser gives
        /// ".../WebQuery/Index?path=/All%20Studies%20Global/accessionnumber=A123&amp;datasource=Main+Site&amp;vx=false&amp;culture=en-US",
        /// because HttpUtility.UrlEncode turns spaces into "+".
        /// </summary>
        public void OpenStudy(string accessionNumber, bool autoWinLogin = true, string dataSource = null)
        {
            accessionNumber = accessionNumber.Trim();

            string ticket = SecuredImpersonationTicket;
            IWebLauncherEx webLauncher = ((IAgentInternalEx)agent).WebLauncher;

            string url = agent.EnterpriseSession.Urls["DCM Service"] + "WebQuery/Index?path=/All%20Studies%20Global/accessionnumber=" + accessionNumber +
                (!string.IsNullOrWhiteSpace(dataSource) ? "&datasource=" + HttpUtility.UrlEncode(dataSource) : "") +
                (!string.IsNullOrWhiteSpace(ticket) ? "&ticket=" + ticket : "") +
                // Unless the browser is the embedded one, turn off VX
                (webLauncher.SelectedBrowser != Browsers.SynapseVX ? "&vx=false" : "") +
                "&culture=en-US";

            // The ticket value is masked before the URL is written to the trace log.
            string loggedUrl = !string.IsNullOrWhiteSpace(ticket) ? url.Replace("&ticket=" + ticket, "&ticket=***") : url;
            Trace.TraceInformation("StudyCommand.OpenStudy: " + accessionNumber + ", " + loggedUrl);

            // An impersonated user should never show web logon UI.
            if (!String.IsNullOrWhiteSpace(ticket))
            {
                webLauncher.Browse(url, false);
            }
            else
            {
                webLauncher.Browse(url, autoWinLogin);
            }

            // Cleared after every launch, so a later call without a freshly fetched ticket takes
            // the normal logon path.
            SecuredImpersonationTicket = string.Empty;
        }

        public virtual void CloseStudy()
        {
            agent.EnterpriseSession.ClinicalContext.RemoveClinicalContexts("comparedStudyUuids,currentStudyUid,appQuery", "Viewer", "_NO_BROADCAST");
            agent.EnterpriseSession.ClinicalContext.RemoveClinicalContexts("currentPatientUuid,currentStudyUuid", "Viewer");
        }

        /// <summary>
        /// Blocks the calling thread, and any value outside 1..60 becomes 5. For example, 0 and 90
        /// both sleep 5 seconds, while 30 sleeps 30 seconds.
        /// </summary>
        public void Sleep(int seconds)
        {
            if (seconds < 1 || seconds > 60)
            {
                seconds = 5;
            }
            Thread.Sleep(new TimeSpan(0, 0, seconds));
        }

        /// <summary>
        /// Results are discarded, and any error is logged and swallowed. The non-slow data sources
        /// are queried first, and a second query over every data source is added only when at least
        /// one source is marked slow.
        /// </summary>
        private async Task PrefetchPatientHistory(string patientUuid, string studyUid, string dataSource, IEnumerable<DataSource> dataSources)
        {
            try
            {
                List<string> fastDataSources = new List<string>();
                List<string> allDataSources = new List<string>();
                bool hasSlowDataSource = false;
                foreach (var ds in dataSources)
                {
                    if (ds.IsSlowDataSource)
                    {
                        hasSlowDataSource = true;
                    }
                    else
                    {
                        fastDataSources.Add(ds.Name);
                    }
                    allDataSources.Add(ds.Name);
                }

                var queryRequest = new WorklistQueryRequest()
                {
                    Culture = Culture,
                    UserLogin = GetUsername(),
                    WorklistType = WorklistType.PatientHistory,
                    TargetDataSources = fastDataSources,
                    Filters = new List<ListFilter>(new[]
                    {
                        new ListFilter() { Column = "patientUUID", Operator = "match", Value = patientUuid }
                    })
                    ,
                    StudyUid = studyUid, // If set, facilitates the ordering of the results list
                    DataSource = dataSource, // If set, facilitates the ordering of the results list
                    ForceRefresh = true
                };

                // Start the fast searches
                var fastTask = ExecutePatientHistoryQueryRequest(queryRequest);

                // If there are slow data sources, issue a second search over all data sources
                if (hasSlowDataSource)
                {
                    // Mutating the shared request here does not alter the first query. An async
                    // method runs synchronously up to its first await, so the fast request was
                    // serialized before SendAsync was reached.
                    queryRequest.TargetDataSources = allDataSources;
                    // The search over every data source is awaited before the fast task, so both
                    // have finished before the method returns.
                    await ExecutePatientHistoryQueryRequest(queryRequest);
                }

                // Wait for the first (fast ones to finish, no result necessary)
                await fastTask;
            }
            catch (HttpResponseException h)
            {
                Trace.TraceError(h.Message);
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        /// <summary>
        /// A non-success status returns an empty result object. Exceptions propagate to the caller,
        /// which is PrefetchPatientHistory.
        /// </summary>
        private async Task<WorklistQueryResult> ExecutePatientHistoryQueryRequest(WorklistQueryRequest queryRequest)
        {
            WorklistQueryResult queryResult = new WorklistQueryResult();

            // Hard coded to AllStudiesGroupedByPatientUuid 
            var url = agent.EnterpriseSession.Urls["Workflow Engine"] + "/Worklist/Query?identifier=AllStudiesGroupedByPatientUuid&global=true";

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", agent.EnterpriseSession.SignOn.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            string json = JsonConvert.SerializeObject(queryRequest);

            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = await ((IEnterpriseSessionInternal)agent.EnterpriseSession).DefaultCredentialsHttpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                queryResult = JsonConvert.DeserializeObject<WorklistQueryResult>(await response.Content.ReadAsStringAsync());
            }
            return queryResult;
        }

        /// <summary>
        /// Blocks until the response arrives. A non-success status yields an empty
        /// WorklistQueryResult rather than null, so the caller can read SessionID and NumResults
        /// without a null check.
        /// </summary>
        private WorklistQueryResult ExecuteWorklistQueryRequest(WorklistQueryRequest queryRequest)
        {
            WorklistQueryResult queryResult = new WorklistQueryResult();

            var url = agent.EnterpriseSession.Urls["Workflow Engine"] + "/Worklist/Query?identifier=/Synapse/All Studies Global&isglobal=true";

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", agent.EnterpriseSession.SignOn.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            string json = JsonConvert.SerializeObject(queryRequest);

            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = ((IEnterpriseSessionInternal)agent.EnterpriseSession).DefaultCredentialsHttpClient.SendAsync(request).GetAwaiter().GetResult();

            if (response.IsSuccessStatusCode)
            {
                queryResult = JsonConvert.DeserializeObject<WorklistQueryResult>(response.Content.ReadAsStringAsync().Result);
            }
            return queryResult;
        }

        /// <summary>
        /// The response is not inspected, so a non-success status passes silently while exceptions
        /// propagate to GetStudyByAccession.
        /// </summary>
        private void WarmProxyCacheForUser()
        {
            string url = agent.EnterpriseSession.Urls["Workflow Engine"] + "/Worklist/Worklists?showStudyCount=false&culture=en-US";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", agent.EnterpriseSession.SignOn.AccessToken);

            var response = ((IEnterpriseSessionInternal)agent.EnterpriseSession).DefaultCredentialsHttpClient.SendAsync(request).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns null on a non-success status, and callers that iterate the result do not guard
        /// against that. Only active data sources with IsActiveUser set are kept, and a response
        /// that cannot be parsed is rethrown with the original exception text.
        /// </summary>
        protected List<DataSource> ExecuteDataSource()
        {
            List<DataSource> result = null;

            string url = agent.EnterpriseSession.Urls["Workflow Engine"] + "/DataSource/ForUser";

            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", agent.EnterpriseSession.SignOn.AccessToken);

            // Unlike the other Workflow Engine calls, this uses HttpClient rather than
            // DefaultCredentialsHttpClient, completing once the headers are read before the body
            // is read.
            var response = ((IEnterpriseSessionInternal)agent.EnterpriseSession).HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    result = JsonConvert.DeserializeObject<DataSourceResult>(response.Content.ReadAsStringAsync().Result).ActiveDataSources.Where(d => d.IsActiveUser).ToList();
                }
                catch (Exception ex)
                {
                    throw new Exception("/DataSource/ForUser did not return valid data\\r\\n" + ex.ToString());
                }
            }
            return result;
        }

        private WorklistRetrieveResult ExecuteRetrieve(WorklistRetrieveRequest retrieveRequest)
        {
            WorklistRetrieveResult retrieveResult = new WorklistRetrieveResult();
            // Sets Culture on the caller's request object before it is serialized.
            retrieveRequest.Culture = Culture;

            var url = agent.EnterpriseSession.Urls["Workflow Engine"] + "/Worklist/Retrieve?identifier=/Synapse/All Studies Global&isglobal=true";

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", agent.EnterpriseSession.SignOn.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            string json = JsonConvert.SerializeObject(retrieveRequest);

            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            var response = ((IEnterpriseSessionInternal)agent.EnterpriseSession).DefaultCredentialsHttpClient.SendAsync(request).GetAwaiter().GetResult();

            if (response.IsSuccessStatusCode)
            {
                retrieveResult = JsonConvert.DeserializeObject<WorklistRetrieveResult>(response.Content.ReadAsStringAsync().Result);
            }
            return retrieveResult;
        }

        private string GetUsername()
        {
            // Use the token username instead of the LastUserName because this code runs in a background thread and during logon
            // it can cause issues since the LastUserName isn't set at that time.
            return agent.EnterpriseSession.SignOn.TokenUsername;
        }

        /// <summary>
        /// Sets the user id, fetches the ticket and clears the user id, in that order. The ticket
        /// is also kept in SecuredImpersonationTicket for the next OpenStudy.
        /// </summary>
        public string GetSecureImpersonationTicket(string securedImpersonationUserId)
        {
            SecuredImpersonationUserId = securedImpersonationUserId;

            SecuredImpersonationTicket = GetSecureImpersonationTicket();

            SecuredImpersonationUserId = string.Empty;

            return SecuredImpersonationTicket;
        }

        /// <summary>
        /// Returns an empty string when the user id or InstanceName is blank, or when the request
        /// fails for any reason. The endpoint path comes from the "ImpConfig" app setting appended
        /// to the "Dcm Api" URL.
        /// </summary>
        public string GetSecureImpersonationTicket()
        {
            string impersonationTicket = string.Empty;
            if (!string.IsNullOrWhiteSpace(SecuredImpersonationUserId) &&
                !string.IsNullOrWhiteSpace(InstanceName))
            {
                var imnConfig = System.Configuration.ConfigurationManager.AppSettings["ImpConfig"];
                string url = new Uri(agent.EnterpriseSession.Urls["Dcm Api"] + imnConfig).ToString();

                var data = new SecureImpersonationData()
                {
                    name = InstanceName,
                    user = SecuredImpersonationUserId
                };

                string payload = JsonConvert.SerializeObject(data);

                using (HttpClient client = new HttpClient())
                using (var request = new HttpRequestMessage())
                {
                    request.RequestUri = new Uri(url);
                    request.Method = HttpMethod.Post;
                    // The JSON payload passes through EpicCrypto.ScrambleB64 before it is sent,
                    // and a non-blank reply is passed through UnscrambleB64 below.
                    request.Content = new StringContent(EpicCrypto.ScrambleB64(payload));
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // Authenticates with the sign-on header name and value rather than a Bearer
                    // token.
                    request.Headers.Add(agent.EnterpriseSession.SignOn.Header.Name, agent.EnterpriseSession.SignOn.Header.Value);

                    try
                    {
                        var response = client.SendAsync(request).GetAwaiter().GetResult();
                        if (response != null)
                        {
                            using (response)
                            using (response.Content)
                            {
                                if (response.IsSuccessStatusCode)
                                {
                                    string value = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                                    if (!string.IsNullOrWhiteSpace(value))
                                    {
                                        impersonationTicket = EpicCrypto.UnscrambleB64(value);
                                    }
                                }

                                // Logged both when the status is unsuccessful and when the body is
                                // blank. Network exceptions are logged by the catch below, and
                                // every failure returns an empty ticket.
                                if (string.IsNullOrWhiteSpace(impersonationTicket))
                                {
                                    Trace.TraceError("Unable to get impersonation ticket, no value returned from server");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError($"Unable to get impersonation ticket, \r\n" + ex.ToString());
                    }
                }
            }

            return impersonationTicket;
        }

        /// <summary>
        /// Requires non-blank cache and type values. The VX executable path is read from HKLM. A
        /// missing key is logged, and an empty path returns without logging.
        /// </summary>
        public void Prefetch(string cache, string type, string mode, string appId)
        {
            if (!string.IsNullOrWhiteSpace(cache) &&
                !string.IsNullOrWhiteSpace(type))
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Brilanix Medical Systems USA\\Synapse\\VX"))
                {
                    if (key == null)
                    {
                        Trace.TraceInformation("StudyCommand.Prefetch: VX is not installed");
                        return;
                    }

                    string vxPath = key.GetValue("Path") as string;

                    if (string.IsNullOrEmpty(vxPath))
                    {
                        return;
                    }

                    var arg = $"cache={cache}&type={type}" +
                        (!string.IsNullOrWhiteSpace(mode) ? $"&mode={mode}" : "") +
                        (!string.IsNullOrWhiteSpace(appId) ? $"&appid={appId}" : "");

                    // Quotes in the values must not break out of the quoted argument
                    arg = arg.Replace("\"", string.Empty).TrimEnd('\\');

                    // Trailing backslashes are trimmed because a backslash just before the closing
                    // quote would escape it under standard Windows argument parsing. For example,
                    // cache "abc", type "study", a blank mode and appId "7" start the process with
                    // /prefetch "cache=abc&type=study&appid=7".
                    Process.Start(vxPath, $@"/prefetch ""{arg}""");
                }
            }
            else
            {
                Trace.TraceError("StudyCommand.Prefetch: No valid study identifier or type");
            }
        }
    }
}
