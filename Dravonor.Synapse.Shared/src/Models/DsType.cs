/*
 * Seven DsType members with fixed numeric values from zero to six.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public enum DsType
    {
        Synapse = 0,
        Vna = 1,
        Scv = 2,
        Epiphany = 3,
        Aipf = 4,
        RemoteSynapse = 5,
        DicomScu = 6
    }
}
