/*
 * Declares an asynchronous loader that turns a print data request into a readable stream of print
 * data.
 */
using System.IO;
using System.Threading.Tasks;

using Dravonor.Synapse.Print.Models;

namespace Dravonor.Synapse.Print.Interfaces
{
    internal interface IPrintDataLoader
    {
        Task<Stream> GetPrintDataAsync(PrintDataRequest printDataRequest);
    }
}
