/*
 * Downloads a study series, or one instance, from a WADO-RS endpoint as a multipart/related stream
 * and writes the body of each part to its own cache file. GetImageCompositeFile builds the request
 * from the agent session's URL and sign-on header. It then feeds the streamed bytes through a
 * small state machine that uses SearchBytesFromStart to find, for each part, the part marker, the
 * Content-Length value, the blank line ending the headers and the CRLF after the body. At most
 * three attempts are made. Cancellation and zero-length parts end the attempts at once, while
 * other failures delete that attempt's files and retry. The paths of the written files are
 * appended to the caller's list, and after a failure any files this call wrote are deleted first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Text;

using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Shared.Exceptions;
using Dravonor.Synapse.Agent.CV.Helpers;

namespace Dravonor.Synapse.Agent.CV
{
    /// <summary>
    /// Retrieves a DICOM Image file from a repository using HTTP and WADO-RS
    /// </summary>
    internal class CompositeImageDownloader
    {
        /// <summary>
        /// Result status of the download in GetImageCompositeFile
        /// </summary>
        public enum CompositeImageDownloaderResult
        {
            SuccessfulDownload = 0,
            /// <summary>
            /// Returned when the token is cancelled before or during an attempt, or right after it;
            /// no further attempt follows.
            /// </summary>
            DownloadCanceled = 1,
            /// <summary>
            /// Returned after a zero-length part, or when the last attempt failed.
            /// </summary>
            DownloadError = 2
        }


        /// <summary>
        /// Any occurrence of these bytes is taken as the start of a part, so the parser depends on
        /// the response boundary beginning with this text.
        /// </summary>
        static byte[] _http = Encoding.ASCII.GetBytes("--HTTP");
        /// <summary>
        /// The match is byte-exact and case-sensitive, and needs one space after the colon; the
        /// text from here to the next CRLF is parsed as the body length.
        /// </summary>
        static byte[] _contentlength = Encoding.ASCII.GetBytes("Content-Length: ");
        static byte[] _crlf = new byte[] { 13, 10 };
        /// <summary>
        /// Blank line that separates a part's headers from its body.
        /// </summary>
        static byte[] _headerEnd = new byte[] { 13, 10, 13, 10 };

        /// <summary>
        /// Parser states, advanced in declaration order; WaitingForCrLf loops back to
        /// WaitingForHttp for the next part.
        /// </summary>
        enum FileReaderState
        {
            WaitingForHttp,
            WaitingForContentLength,
            WaitingForHeaderEnd,
            WaitingForFileBytes,
            WaitingForCrLf
        }

        /// <summary>
        /// Total attempts, counting the first; each attempt repeats the whole request from the
        /// start.
        /// </summary>
        const int MAX_RETRY_COUNT = 3;
        const int BYTES_TO_READ = 4096;

        /// <summary>
        /// Download procedure
        /// </summary>
        /// <param name="StudyUID">Study UID</param>
        /// <param name="SeriesUID">Series UID</param>
        /// <param name="SOPInstanceUID">SOP Instance UID</param>
        /// <param name="cachePath">Destination cache path to save the file</param>
        /// <param name="token">Stops Cancellation Token</param>
        /// <param name="filesLoaded">List of Files Loaded</param>
        /// <returns>Result of the download</returns>
        public async Task<CompositeImageDownloaderResult> GetImageCompositeFile(IAgent agent, string StudyUID, string SeriesUID, string SOPInstanceUID, string cachePath, CancellationToken token, List<String> filesLoaded)
        {
            // Zero-based, so the trace messages report attempts 0 to 2 of 3.
            int count = 0;
            bool success = false;
            // Holds only the paths written by this call, so a failure can delete them without
            // touching entries the caller passed in.
            List<String> localFilesLoaded = new List<string>();
            CompositeImageDownloaderResult result = CompositeImageDownloaderResult.SuccessfulDownload;

            while (!success & (count < MAX_RETRY_COUNT))
            {
                try
                {
                    // Reset on every attempt so a DownloadError from an earlier failed attempt
                    // does not survive a later success.
                    result = CompositeImageDownloaderResult.SuccessfulDownload;

                    if (token.IsCancellationRequested)
                    {
                        throw new DownloadManagerCancelException();
                    }

                    // Unparsed bytes. Handled headers and bodies are removed from the front, so
                    // each marker search starts at index 0.
                    List<byte> incomingData = new List<byte>();

                    // With study 1.2, series 3.4 and an empty instance UID, the path ends in
                    // /studies/1.2/series/3.4 and the whole series is fetched; the UIDs are
                    // inserted unescaped.
                    string requestString = agent.EnterpriseSession.Urls["Wado-RS"] + "/studies/" + StudyUID + "/series/" + SeriesUID;
                    if (!string.IsNullOrEmpty(SOPInstanceUID))
                    {
                        requestString += "/instances/" + SOPInstanceUID;
                    }
                    // The multipart DICOM type, with any transfer syntax, is requested through a
                    // query parameter rather than an Accept header.
                    requestString += "?" + "accept=multipart/related;type=application/dicom;transfer-syntax=*";

                    byte[] readBuffer = new byte[BYTES_TO_READ];

                    using (HttpClient client = new HttpClient())
                    {
                        client.DefaultRequestHeaders.Add(agent.EnterpriseSession.SignOn.Header.Name, agent.EnterpriseSession.SignOn.Header.Value);

                        // ResponseHeadersRead returns once the headers arrive, so the body is
                        // streamed instead of being buffered in full.
                        using (HttpResponseMessage response = await client.GetAsync(requestString, HttpCompletionOption.ResponseHeadersRead))
                        {
                            // Any status other than 200 throws into the general handler, so the
                            // attempt is retried.
                            if (response.StatusCode != HttpStatusCode.OK)
                            {
                                throw new Exception("Status Code Not 200 (OK)");
                            }

                            using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync())
                            {
                                // Starts at 1 to force the first read. Once a read returns 0 the
                                // stream is not read again, and the loop only works through the
                                // remaining buffered bytes.
                                int bytesRead = 1;
                                int fileBytesToRead = 0;
                                FileReaderState readerState = FileReaderState.WaitingForHttp;

                                // At end of stream each state either breaks or throws when its
                                // marker is missing, which keeps this loop from spinning on
                                // leftover bytes.
                                while ((bytesRead != 0) || (incomingData.Count > 0))
                                {
                                    if (token.IsCancellationRequested)
                                    {
                                        throw new DownloadManagerCancelException();
                                    }

                                    if (bytesRead > 0)
                                    {
                                        // A short read is normal; only a return of 0 means the
                                        // stream has ended.
                                        bytesRead = await streamToReadFrom.ReadAsync(readBuffer, 0, BYTES_TO_READ);
                                        incomingData.AddRange(readBuffer.Take(bytesRead).ToList());
                                    }

                                    if (readerState == FileReaderState.WaitingForHttp)
                                    {
                                        // The marker may sit anywhere in the buffer. The bytes
                                        // before it stay in place until the header-end cut removes
                                        // them.
                                        if (SearchBytesFromStart(incomingData, _http) == -1)
                                        {
                                            // If the stream ends with no further part, the attempt
                                            // completes normally, so a response without parts
                                            // counts as success with no files.
                                            if (bytesRead == 0)
                                            {
                                                break;
                                            }
                                            continue;
                                        }
                                        readerState = FileReaderState.WaitingForContentLength;
                                    }

                                    if (readerState == FileReaderState.WaitingForContentLength)
                                    {
                                        int contentLengthStart = SearchBytesFromStart(incomingData, _contentlength);

                                        // If there's no image to download, we need to leave or else we'll keep checking for data that never shows
                                        if (contentLengthStart == -1 && bytesRead == 0)
                                        {
                                            break;
                                        }

                                        // This means we didn't find the data, but there is data to read, try to read more with the next cycle
                                        if (contentLengthStart == -1)
                                        {
                                            continue;
                                        }

                                        // The search starts at the header name, so the first CRLF
                                        // after it closes the value.
                                        int crlfStart = SearchBytesFromStart(incomingData, _crlf, contentLengthStart);

                                        if (crlfStart == -1)
                                        {
                                            if (bytesRead == 0)
                                            {
                                                throw new Exception("Stream ended before the part header was complete");
                                            }
                                            continue;
                                        }

                                        // For "Content-Length: 1024" at index 40 followed by CRLF,
                                        // the value starts at 40+16=56 and the CRLF is at 60,
                                        // which gives 4 bytes.
                                        int lengthBytes = crlfStart - (contentLengthStart + _contentlength.Length);
                                        String length = Encoding.ASCII.GetString(incomingData.GetRange(contentLengthStart + _contentlength.Length, lengthBytes).ToArray(), 0, lengthBytes);

                                        // A malformed or out-of-range value makes int.Parse throw,
                                        // which sends the attempt to the general handler and a
                                        // retry.
                                        fileBytesToRead = int.Parse(length);

                                        readerState = FileReaderState.WaitingForHeaderEnd;
                                    }

                                    if (readerState == FileReaderState.WaitingForHeaderEnd)
                                    {
                                        // Searched from index 0. Cutting through the first blank
                                        // line removes any preamble, the part boundary line and
                                        // the part headers together, leaving the body at index 0.
                                        int headerEnd = SearchBytesFromStart(incomingData, _headerEnd);

                                        if (headerEnd == -1)
                                        {
                                            if (bytesRead == 0)
                                            {
                                                throw new Exception("Stream ended before the part header was complete");
                                            }
                                            continue;
                                        }

                                        incomingData.RemoveRange(0, headerEnd + _headerEnd.Length);
                                        readerState = FileReaderState.WaitingForFileBytes;
                                    }

                                    if (readerState == FileReaderState.WaitingForFileBytes)
                                    {
                                        // If the stream ends before all bytes arrive, the attempt
                                        // fails and is retried.
                                        if (incomingData.Count < fileBytesToRead)
                                        {
                                            if (bytesRead == 0)
                                            {
                                                throw new Exception("Stream ended before file data was complete");
                                            }
                                            continue;
                                        }

                                        // A zero length always passes the count test above and
                                        // reaches this check. It stops all retries instead of
                                        // retrying.
                                        if (fileBytesToRead == 0)
                                        {
                                            throw new DownloadManagerZeroLengthFileException();
                                        }

                                        // A new GUID name for every part means parts and attempts
                                        // never overwrite one another in the cache folder.
                                        String fileName = Path.Combine(cachePath, Guid.NewGuid().ToString() + ".cachefile");

                                        using (Stream streamToWriteTo = File.Open(fileName, FileMode.Create))
                                        {
                                            byte[] outgoingData = incomingData.GetRange(0, fileBytesToRead).ToArray();

                                            await streamToWriteTo.WriteAsync(outgoingData, 0, fileBytesToRead);
                                        }

                                        // Recorded as soon as the file is written, so the failure
                                        // path can delete it if a later part or attempt fails.
                                        localFilesLoaded.Add(fileName);
                                        incomingData.RemoveRange(0, fileBytesToRead);
                                        readerState = FileReaderState.WaitingForCrLf;
                                    }

                                    if (readerState == FileReaderState.WaitingForCrLf)
                                    {
                                        // Only the CRLF is removed. Any bytes before it stay and
                                        // are skipped by the next marker search and header-end
                                        // cut.
                                        int finalCrlf = SearchBytesFromStart(incomingData, _crlf);
                                        if (finalCrlf != -1)
                                        {
                                            incomingData.RemoveRange(finalCrlf, _crlf.Length);
                                            readerState = FileReaderState.WaitingForHttp;
                                        }
                                        else if (bytesRead == 0)
                                        {
                                            // The stream ended with no CRLF after the body. The
                                            // saved part is kept and the attempt finishes as a
                                            // success.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // A cancel that arrives after the last read still turns the attempt into
                    // DownloadCanceled, and its files are removed after the loop.
                    if (token.IsCancellationRequested)
                    {
                        throw new DownloadManagerCancelException();
                    }

                    success = true;
                }
                catch (DownloadManagerCancelException)
                {
                    // Cancellation is not retried. Because success stays false, this attempt's
                    // files are deleted after the loop.
                    Trace.TraceError(String.Concat("Download canceled normally (attempt #", count.ToString(), " of ", MAX_RETRY_COUNT.ToString(), ")"));
                    result = CompositeImageDownloaderResult.DownloadCanceled;
                    break;
                }
                catch (DownloadManagerZeroLengthFileException)
                {
                    // Zero length is final. Any parts already written in this attempt are deleted
                    // after the loop.
                    Trace.TraceError(String.Concat("Error downloading image, file length zero (attempt #", count.ToString(), " of ", MAX_RETRY_COUNT.ToString(), ")"));
                    result = CompositeImageDownloaderResult.DownloadError;
                    break;
                }
                catch (Exception e)
                {
                    // Deleting and clearing the list here lets the next attempt start empty, so
                    // re-fetched parts are not listed twice.
                    DeleteFilesDownloaded(localFilesLoaded);
                    Trace.TraceError(String.Concat("Error downloading image (attempt #", count.ToString(), " of ", MAX_RETRY_COUNT.ToString(), ")", e));
                    result = CompositeImageDownloaderResult.DownloadError;
                }

                // Reached only after a completed attempt or a generic failure; the break paths
                // skip it.
                count++;
            }

            // On failure only this call's files are deleted, so files the caller had passed in
            // are kept.
            if (!success)
            {
                DeleteFilesDownloaded(localFilesLoaded);
            }
            // After a failure the list was already cleared, so only a successful run adds paths.
            filesLoaded.AddRange(localFilesLoaded);

            return result;
        }

        /// <summary>
        /// Deletes every listed file, then empties the list so a later call does not act on the
        /// same paths again.
        /// </summary>
        private void DeleteFilesDownloaded(List<string> filesToDelete)
        {
            foreach (string deletefile in filesToDelete)
            {
                File.Delete(deletefile);
            }

            filesToDelete.Clear();
        }



        /// <summary>
        /// Byte sequence search starting at a given position
        /// </summary>
        /// <param name="haystack">The data set to search within</param>
        /// <param name="needle">The data set to search for</param>
        /// <returns>The array index where the search data was found</returns>
        private static int SearchBytesFromStart(List<byte> haystack, byte[] needle, int start = 0)
        {
            int len = needle.Length;
            // Last index at which the needle still fits. When the haystack is shorter than the
            // needle this is negative, the loop does not run, and -1 is returned.
            int limit = haystack.Count - len;
            for (int i = start; i <= limit; i++)
            {
                int k = 0;
                for (; k < len; k++)
                {
                    if (needle[k] != haystack[i + k]) break;
                }
                // k reaches len only when every byte matched. With haystack 1,2,13,10 and a CRLF
                // needle, the match succeeds at i=2 and 2 is returned.
                if (k == len) return i;
            }
            return -1;
        }

        /// <summary>
        /// Same forward search as SearchBytesFromStart, run over a byte array instead of a list.
        /// </summary>
        private static int SearchBytesFromStartByteArray(byte[] haystack, byte[] needle, int start = 0)
        {
            int len = needle.Length;
            int limit = haystack.Length - len;
            for (int i = start; i <= limit; i++)
            {
                int k = 0;
                for (; k < len; k++)
                {
                    if (needle[k] != haystack[i + k]) break;
                }
                if (k == len) return i;
            }
            return -1;
        }

        /// <summary>
        /// Scans backward from the last position where the needle fits and returns the highest
        /// matching index. It returns -1 when nothing matches or when the haystack is shorter than
        /// the needle.
        /// </summary>
        private static int SearchBytesFromEnd(List<byte> haystack, byte[] needle)
        {
            int len = needle.Length;
            int start = haystack.Count - len;
            for (int i = start; i >= 0; i--)
            {
                int k = 0;
                for (; k < len; k++)
                {
                    if (needle[k] != haystack[i + k]) break;
                }
                if (k == len) return i;
            }
            return -1;
        }

    }
}
