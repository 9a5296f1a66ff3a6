using System;

namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// Failed checks of the local HTTPS configuration, combined bitwise. SSLConfig names them
    /// failedX, SSLConfigException XFailed/X; both names stand for the same bit. Settings reads
    /// UrlAccessDenied (256) as a rights problem and the not-found/invalid bits (131244) as an
    /// invalid configuration.
    /// </summary>
    [Flags]
    internal enum SSLConfigExceptionCode : uint
    {
        SSLQueryFailed = 1u << 0,
        HostQueryFailed = 1u << 1,
        CertficateNotFound = 1u << 2,
        SSLBindingNotFound = 1u << 3,
        UrlQueryFailed = 1u << 4,
        HostNotFound = 1u << 5,
        UrlNotFound = 1u << 7,
        UrlAccessDenied = 1u << 8,
        EditUrlAclFailed = 1u << 9,
        DeleteHostFailed = 1u << 10,
        DeleteConfigBindingFailed = 1u << 11,
        DeleteUrlAclFailed = 1u << 12,
        DeleteCertFailed = 1u << 13,
        CreateCertFailed = 1u << 14,
        ConfigSSLFailed = 1u << 15,
        TLSQueryFailed = 1u << 16,
        TLSSettingInvalid = 1u << 17,

        failedSSLQuery = SSLQueryFailed,
        failedHostQuery = HostQueryFailed,
        failedCertNotFound = CertficateNotFound,
        failedSSLBindingNotFound = SSLBindingNotFound,
        failedUrlQuery = UrlQueryFailed,
        failedHostNotFound = HostNotFound,
        failedUrlNotFound = UrlNotFound,
        failedUrlAccessDenied = UrlAccessDenied,
        failedEditUrlAcl = EditUrlAclFailed,
        failedConfigSSL = ConfigSSLFailed,
        failedTLSQuery = TLSQueryFailed,
        failedTLSInvalid = TLSSettingInvalid
    }
}
