// The LogAndLib namespace that Runner.cs, LocalStorage.cs and PeriodicCollectionRunner.cs import:
// none of its types are used, so it is declared here empty.
namespace LogAndLib
{
}
