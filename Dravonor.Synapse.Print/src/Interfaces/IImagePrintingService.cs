/*
 * Declares a service that prints images asynchronously, taking no input from the caller.
 */
using System.Threading.Tasks;

namespace Dravonor.Synapse.Print.Interfaces
{
	interface IImagePrintingService
	{
		Task PrintAsync();
	}
}
