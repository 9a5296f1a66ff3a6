/*
 * Wraps a MEF CompositionContainer built from the single assembly file named by Implementation,
 * creating implementations of an interface by convention instead of attributes. A Register call
 * has to come before GetInstance: it builds a catalog that exports every type derived from T in
 * that assembly, adds any named values that constructors can import, and composes. Each Register
 * replaces the container built by the one before it. Dispose tears the container down through its
 * non-public Dispose(bool).
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition.Registration;
using System.Diagnostics;
using System.Reflection;
using Dravonor.Synapse.Helper.Interfaces;

namespace Dravonor.Synapse.Helper
{
    public class Composition : IComposition, IDisposable
    {
        private CompositionContainer container;

        /// <summary>
        /// Only stores the assembly path; nothing is loaded until Register runs.
        /// </summary>
        public Composition(string implementaiton)
        {
            Implementation = implementaiton;
        }

        ~Composition()
        {
            // Dispose(false) does nothing in this class, so finalization releases nothing.
            Dispose(false);
        }

        public ComposablePartCatalog Catalog
        {
            get
            {
                // Throws NullReferenceException before the first Register or after Dispose,
                // because container is null then.
                return container.Catalog;
            }
        }

        public string Implementation { get; set; }

        public T GetInstance<T>(string contractName)
        {
            try
            {
                // Before any Register, container is null; the resulting NullReferenceException is
                // caught below, traced, and default(T) is returned.
                return container.GetExportedValue<T>(contractName);
            }
            catch (CompositionException)
            {
                // Only CompositionException reaches the caller; every other exception is traced
                // and turned into default(T).
                throw;
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
                return default(T);
            }
        }

        /// <summary>
        /// The interface you're registering must be in implementation already (i.e. the class dll)
        /// </summary>
        public void Register<T>()
        {
            PreRegister<T>();
            container.ComposeParts(new CompositionBatch());
        }

        /// <summary>
        /// The interface you're registering must be in implementation already (i.e. the class dll)
        /// </summary>
        public void Register<T, TT>(Tuple<string, TT> param)
        {
            if (param == null)
            {
                throw new ArgumentNullException();
            }

            PreRegister<T>();
            // Adds a named value: Item1 is the contract name and Item2 the value that a
            // constructor parameter importing that contract can receive.
            container.ComposeExportedValue<TT>(param.Item1, param.Item2);
            container.ComposeParts(new CompositionBatch());
        }

        /// <summary>
        /// The interface you're registering must be in implementation already (i.e. the class dll)
        /// </summary>
        public void Register<T, TT, TTT>(Tuple<string, TT> param1, Tuple<string, TTT> param2)
        {
            if (param1 == null)
            {
                throw new ArgumentNullException("param1");
            }
            else if (param2 == null)
            {
                throw new ArgumentNullException("param2");
            }

            PreRegister<T>();
            container.ComposeExportedValue<TT>(param1.Item1, param1.Item2);
            container.ComposeExportedValue<TTT>(param2.Item1, param2.Item2);
            container.ComposeParts(new CompositionBatch());
        }

        /// <summary>
        /// The interface you're registering must be in implementation already (i.e. the class dll)
        /// </summary>
        public void Register<T, TT, TTT, TTTT>(Tuple<string, TT> param1, Tuple<string, TTT> param2, Tuple<string, TTTT> param3)
        {
            if (param1 == null)
            {
                throw new ArgumentNullException("param1");
            }
            else if (param2 == null)
            {
                throw new ArgumentNullException("param2");
            }
            else if (param3 == null)
            {
                throw new ArgumentNullException("param3");
            }

            PreRegister<T>();
            container.ComposeExportedValue<TT>(param1.Item1, param1.Item2);
            container.ComposeExportedValue<TTT>(param2.Item1, param2.Item2);
            container.ComposeExportedValue<TTTT>(param3.Item1, param3.Item2);
            container.ComposeParts(new CompositionBatch());
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing && container != null)
            {
                // Finds the container's non-public instance Dispose method by reflection and
                // invokes it with false; clearing the field afterwards makes a second Dispose a
                // no-op.
                container.GetType().GetMethod("Dispose", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(container, new object[] { false });

                container = null;
            }
        }

        private void PreRegister<T>()
        {
            AggregateCatalog catalog = new AggregateCatalog();
            RegistrationBuilder export = new RegistrationBuilder();

            // Every type in the catalog derived from or implementing T is exported as T. Its first
            // reflected constructor becomes the importing constructor, and NonShared makes each
            // GetInstance create a new object.
            export.ForTypesDerivedFrom<T>()
                  .Export<T>()
                  .SelectConstructor(cinfo => cinfo[0]) // REFERENCE: https://msdn.microsoft.com/en-us/library/system.componentmodel.composition.registration.registrationbuilder.selectconstructor(v=vs.110).aspx
                  .SetCreationPolicy(CreationPolicy.NonShared);

            catalog.Catalogs.Add(new AssemblyCatalog(Implementation, export));
            // DisableSilentRejection makes parts that cannot be satisfied raise errors instead of
            // being dropped quietly, and IsThreadSafe allows use from several threads.
            container = new CompositionContainer(catalog, CompositionOptions.IsThreadSafe | CompositionOptions.DisableSilentRejection);
        }
    }
}
