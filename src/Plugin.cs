using System;
using System.Collections.ObjectModel;
using System.Linq;

using Microsoft.Xrm.Sdk;

namespace IxbeFen.ISV.ManyToManyFetchXml_Plugin
{
    /// <summary>
    /// Base of the plug-ins in this assembly. A subclass lists the events it handles in
    /// RegisteredEvents; the platform calls Execute, which runs the handlers that match the event.
    /// </summary>
    public abstract class Plugin :
        IPlugin
    {
        /// <summary>
        /// What a handler needs from the service provider the platform hands to Execute.
        /// </summary>
        protected class LocalPluginContext
        {
            internal LocalPluginContext(IServiceProvider serviceProvider)
            {
                PluginExecutionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));

                IOrganizationServiceFactory factory =
                    (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                // The service acts as the user whose message triggered the event, so it sees only
                // what that user may see.
                OrganizationService = factory.CreateOrganizationService(PluginExecutionContext.UserId);
            }

            internal IPluginExecutionContext PluginExecutionContext { get; private set; }

            public IOrganizationService OrganizationService { get; private set; }
        }

        // Each subclass names itself here; matching events needs nothing from the name.
        protected Plugin(Type childClassName)
        {
        }

        /// <summary>
        /// Stage, message name, primary entity name (null for any entity) and the handler to run.
        /// </summary>
        protected Collection<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents { get; } =
            new Collection<Tuple<int, string, string, Action<LocalPluginContext>>>();

        public void Execute(IServiceProvider serviceProvider)
        {
            LocalPluginContext localContext = new LocalPluginContext(serviceProvider);

            IPluginExecutionContext context = localContext.PluginExecutionContext;

            // A step may be registered more widely than the plug-in handles, so any other event is
            // left alone.
            foreach (Tuple<int, string, string, Action<LocalPluginContext>> registeredEvent in RegisteredEvents.Where(a =>
                a.Item1 == context.Stage &&
                a.Item2 == context.MessageName &&
                (a.Item3 == null || a.Item3 == context.PrimaryEntityName)))
            {
                registeredEvent.Item4(localContext);
            }
        }
    }
}
