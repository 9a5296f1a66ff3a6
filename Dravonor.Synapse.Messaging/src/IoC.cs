using Dravonor.Synapse.Messaging.Interfaces;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Registration;
using System.Linq;
using System.Reflection;

namespace Dravonor.Synapse.Messaging
{
    /// <summary>
    /// Static holder for one MEF container. Each Register variant replaces it, so the last call
    /// decides which transport GetInstance resolves from.
    /// </summary>
    public static class IoC
    {
        private static CompositionContainer _container;

        // used for accessing settings / interfaces from the IoC preloaded types
        public static T GetInstance<T>()
        {
            // The container is null until one of the Register methods has run. With
            // DisableSilentRejection, a part whose imports cannot be satisfied fails here instead
            // of being skipped.
            return _container.GetExportedValue<T>();
        }

        public static void Register(IMessageConsole messageConsole)
        {
            AggregateCatalog catalog = new AggregateCatalog();
            // Set before composition, so the static console is already in place when the container
            // creates an observer.
            Observer.messageConsole = messageConsole;
            // The conventions apply only to types in this assembly.
            GetRegistrations(ref catalog);

            //create the container using the assembly parts from the catalog
            CompositionContainer container = new CompositionContainer(catalog, CompositionOptions.DisableSilentRejection | CompositionOptions.IsThreadSafe);

            //Finally invoke the container to perform an action on the Plugin class which is marked with the
            //import attributes to fill in the  entities.
            container.ComposeParts(new CompositionBatch());

            // Assigned only after ComposeParts returns. If composition throws, the previous
            // container stays in place.
            _container = container;
        }

        /// <summary>
        /// Remote SignalR wiring. The three request types are NonShared, so each resolve builds a
        /// new instance. The other exports keep the default creation policy.
        /// </summary>
        private static void GetRegistrations(ref AggregateCatalog ac)
        {
            RegistrationBuilder regBuilder = new RegistrationBuilder();
            // SelectConstructor takes the first declared constructor, so reordering the
            // constructors of these types changes which dependencies get imported.
            regBuilder.ForType<SignalRObserver>()
               .Export<IObserver>()
               .SelectConstructor(cinfo => cinfo[0]);//required eventlogger
            regBuilder.ForTypesDerivedFrom<IEventLogger>()
                .Export<IEventLogger>()
               .SelectConstructor(cinfo => cinfo[0]);//required eventloggerclass
            regBuilder.ForType<SignalRMessageHubProxy>()
               .Export<ISignalRMessageHubProxy>()
               .SelectConstructor(cinfo => cinfo[0]);
            regBuilder.ForTypesDerivedFrom<IRequestUpdateSeriesPreview>()
                .Export<IRequestUpdateSeriesPreview>()
                .SetCreationPolicy(CreationPolicy.NonShared)
                .SelectConstructor(cinfo => cinfo[0]);//required hubproxy
            regBuilder.ForTypesDerivedFrom<IRequestSaveDisplayState>()
                .Export<IRequestSaveDisplayState>()
                .SetCreationPolicy(CreationPolicy.NonShared)
                .SelectConstructor(cinfo => cinfo[0]);//required hubproxy
            regBuilder.ForTypesDerivedFrom<IRequestRestoreDisplayState>()
                .Export<IRequestRestoreDisplayState>()
                .SetCreationPolicy(CreationPolicy.NonShared)
                .SelectConstructor(cinfo => cinfo[0]);//required hubproxy
            regBuilder.ForTypesDerivedFrom<IHubConnectionProxy>()
                .Export<IHubConnectionProxy>()
                .SelectConstructor(cnstr => cnstr[0]);//required serverUrl and Observer-->

            // Passing regBuilder is what applies the rules above to the assembly's types.
            ac.Catalogs.Add(new AssemblyCatalog(Assembly.GetExecutingAssembly(), regBuilder));
        }

        /// <summary>
        /// Same shape as Register, except that SelfHostedHubProxy serves the hub proxy contract and
        /// is configured through its static settings.
        /// </summary>
        public static void RegisterSelfHosted(string localHostServerName, int localHostPortNumber, bool useHttps, string originUrl, IMessageConsole messageConsole)
        {
            AggregateCatalog catalog = new AggregateCatalog();
            Observer.messageConsole = messageConsole;
            // These statics are set before composition, so they are already in place before the
            // container can create the proxy.
            SelfHostedHubProxy.LocalHostServerName = localHostServerName;
            SelfHostedHubProxy.PortNumber = localHostPortNumber;
            SelfHostedHubProxy.UseHttps = useHttps;
            SelfHostedHubProxy.OriginUrl = originUrl;

            GetSelfHostedRegistrations(ref catalog);

            //create the container using the assembly parts from the catalog
            CompositionContainer container = new CompositionContainer(catalog, CompositionOptions.DisableSilentRejection | CompositionOptions.IsThreadSafe);

            //Finally invoke the container to perform an action on the Plugin class which is marked with the
            //import attributes to fill in the  entities.
            container.ComposeParts(new CompositionBatch());

            _container = container;
        }

        private static void GetSelfHostedRegistrations(ref AggregateCatalog ac)
        {
            RegistrationBuilder regBuilder = new RegistrationBuilder();
            regBuilder.ForType<SignalRObserver>()
               .Export<IObserver>()
               .SelectConstructor(cinfo => cinfo[0]);//required eventlogger
            regBuilder.ForTypesDerivedFrom<IEventLogger>()
                .Export<IEventLogger>()
               .SelectConstructor(cinfo => cinfo[0]);//required eventloggerclass
            // This is the only rule that differs from the remote wiring. Consumers still ask for
            // ISignalRMessageHubProxy and do not see which proxy they get.
            regBuilder.ForType<SelfHostedHubProxy>()
               .Export<ISignalRMessageHubProxy>()
               .SelectConstructor(cinfo => cinfo[0]);
            regBuilder.ForTypesDerivedFrom<IRequestUpdateSeriesPreview>()
                .Export<IRequestUpdateSeriesPreview>()
                .SetCreationPolicy(CreationPolicy.NonShared)
                .SelectConstructor(cinfo => cinfo[0]);//required hubproxy
            regBuilder.ForTypesDerivedFrom<IRequestSaveDisplayState>()
                .Export<IRequestSaveDisplayState>()
                .SetCreationPolicy(CreationPolicy.NonShared)
                .SelectConstructor(cinfo => cinfo[0]);//required hubproxy
            regBuilder.ForTypesDerivedFrom<IRequestRestoreDisplayState>()
                .Export<IRequestRestoreDisplayState>()
                .SetCreationPolicy(CreationPolicy.NonShared)
                .SelectConstructor(cinfo => cinfo[0]);//required hubproxy
            regBuilder.ForTypesDerivedFrom<IHubConnectionProxy>()
                .Export<IHubConnectionProxy>()
                .SelectConstructor(cnstr => cnstr[0]);//required serverUrl and Observer-->

            ac.Catalogs.Add(new AssemblyCatalog(Assembly.GetExecutingAssembly(), regBuilder));
        }

        /// <summary>
        /// Legacy wiring. It registers no hub proxy or request types, only VXObserver, the event
        /// loggers and VXMessage.
        /// </summary>
        public static void RegisterVx(string ServerUrl, IMessageConsole messageConsole)
        {
            AggregateCatalog catalog = new AggregateCatalog();
            Observer.messageConsole = messageConsole;
            // Set before composition, the same way the self-hosted settings are.
            VXMessage.ServerUrl = ServerUrl;

            GetVxRegistrations(ref catalog);
            //create the container using the assembly parts from the catalog
            CompositionContainer container = new CompositionContainer(catalog, CompositionOptions.DisableSilentRejection | CompositionOptions.IsThreadSafe);

            //Finally invoke the container to perform an action on the Plugin class which is marked with the
            //import attributes to fill in the  entities.
            container.ComposeParts(new CompositionBatch());

            _container = container;
        }

        private static void GetVxRegistrations(ref AggregateCatalog ac)
        {
            RegistrationBuilder regBuilder = new RegistrationBuilder();
            regBuilder.ForType<VXObserver>()
               .Export<IObserver>()
               .SelectConstructor(cinfo => cinfo[0]);//required eventlogger
            regBuilder.ForTypesDerivedFrom<IEventLogger>()
                .Export<IEventLogger>()
               .SelectConstructor(cinfo => cinfo[0]);//required EventLoggerClass
            regBuilder.ForType<VXMessage>()
              .Export<IMessage>()
              .SelectConstructor(cinfo => cinfo[0]);

            ac.Catalogs.Add(new AssemblyCatalog(Assembly.GetExecutingAssembly(), regBuilder));
        }
    }
}
