using System;
using System.Threading;

namespace Dravonor.Synapse.Shared.Stream
{
    /// <summary>
    /// This type stream interface inherits the dispose method of the system stream. It only extends upon the stream functionality t allow the operation such a cancel and progress track.
    /// </summary>
    public interface ICancellableStream : IDisposable
    {
        double Progress { get; }
        long Timeout { get; }
        
        /// <summary>
        /// The number of has been uploaded so far.
        /// </summary>
        long Uploaded { get; }

        /// <summary>
        /// Exposes the source itself rather than a token, so holders of the stream can request
        /// cancellation through it.
        /// </summary>
        CancellationTokenSource CancellationToken { get; }
    }
}
