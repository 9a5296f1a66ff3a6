/*
 * Reports a failed SSL setup or verification step, described by a bit mask of failure codes. It
 * can also carry the exit code and the first standard-error line of a failed helper process.
 * Message turns the mask into one localized resource text, appends any process detail, and caches
 * the result.
 */
using System;
using System.Diagnostics;
using Dravonor.Synapse.Agent.Properties;

namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// The message built from these values is cached on first read, so later changes to
    /// VerificationResult or ExitCode do not change it.
    /// </summary>
    internal class SSLConfigException : Exception
    {
        private string errorDescription = null;
        private string message = null;

        /// <summary>
        /// Reading ExitCode requires failedProcess to have exited already. Standard error is read
        /// only when it was redirected, and only its first line is kept.
        /// </summary>
        public SSLConfigException( SSLConfigExceptionCode verificationResult, Process failedProcess )
        {
            this.VerificationResult = ( uint )verificationResult;
            this.ExitCode = failedProcess.ExitCode;

            if ( failedProcess.StartInfo.RedirectStandardError )
            {
                this.errorDescription = failedProcess.StandardError.ReadLine();
            }
        }

        /// <summary>
        /// ExitCode is set to 0, so the message from this constructor never gets an exit-code
        /// suffix.
        /// </summary>
        public SSLConfigException( uint verificationResults )
        {
            this.VerificationResult = verificationResults;
            this.ExitCode = 0;
        }

        /// <summary>
        /// Bit mask of SSLConfigExceptionCode flags; more than one flag can be set at once.
        /// </summary>
        public uint VerificationResult { get; set; }
        public int ExitCode { get; set; }
        public override string Message {
            get
            {
                // The text is built only while the cache is null or empty, so the first read fixes
                // it for the life of the exception.
                if ( string.IsNullOrEmpty( this.message ) )
                {
                    string defaultMessage;
                    // Flags are tested in a fixed order and the first set flag wins. For example,
                    // with both HostQueryFailed and UrlNotFound set, only the host-query text is
                    // used. A mask of 0, or one with none of these flags, falls through to the
                    // unknown-failure text.
                    if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.SSLQueryFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedSSLQuery;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.HostQueryFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedHostQuery;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.UrlQueryFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedUrlQuery;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.CertficateNotFound ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedCertNotFound;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.SSLBindingNotFound ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedSSLBindingNotFound;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.HostNotFound ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedHostNotFound;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.UrlNotFound ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedUrlNotFound;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.UrlAccessDenied ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedUrlAccessDenied;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.EditUrlAclFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedEditUrlAcl;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.DeleteHostFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedDeleteHost;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.DeleteConfigBindingFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedDeleteConfigBinding;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.DeleteUrlAclFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedDeleteUrlAcl;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.DeleteCertFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedDeleteCert;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.CreateCertFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedCreateCert;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.ConfigSSLFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedConfigSSL;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.TLSQueryFailed ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedTLSQuery;
                    }
                    else if ( ( this.VerificationResult & ( uint )SSLConfigExceptionCode.TLSSettingInvalid ) > 0 )
                    {
                        defaultMessage = Resources.SSLConfigFailedTLSInvalid;
                    }
                    else
                    {
                        defaultMessage = Resources.SSLConfigFailedUnknown;
                    }

                    // The process's standard-error line is preferred as the detail; the exit code
                    // is used only when there is no such line.
                    var adminMessage = this.errorDescription;

                    this.message = defaultMessage;

                    // For example, with CreateCertFailed set, no stderr line and exit code 5, the
                    // result is the create-cert text, two spaces, then SSLConfigErrorCodeFormat
                    // filled with 5.
                    if ( string.IsNullOrEmpty( adminMessage ) && ( this.ExitCode != 0 ) )
                    {
                        adminMessage = string.Format( Resources.SSLConfigErrorCodeFormat, this.ExitCode );
                    }

                    if ( !string.IsNullOrEmpty( adminMessage ) )
                    {
                        this.message += "  ";
                        this.message += adminMessage;
                    }
                }

                return this.message;
            }
        }
    }
}
