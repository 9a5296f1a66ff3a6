/*
 * Contract for mapping a text key to a string, given a default message.
 */
namespace Dravonor.Synapse.XAML.Interfaces
{
    public interface ITranslator
    {

        string Translate(string key, string defMessage);
    }

}
