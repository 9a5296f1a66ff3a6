/*
 * Supplies the dispose pattern: Dispose() calls the virtual Dispose(bool) and suppresses
 * finalization, and subclasses override Dispose(bool) and chain to it, while this level only
 * records the flag.
 */
using System;

namespace Dravonor.Synapse.Messaging
{
    public class Base : IDisposable
    {
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        ~Base()
        {
            Dispose(false);
        }
    }
}
