// Stands in for the Dataverse platform's event pipeline: after a message it hands a plug-in its
// execution context and organization service and calls IPlugin.Execute.
using System;

using Microsoft.Xrm.Sdk;

namespace IxbeFen.ISV.ManyToManyFetchXml_Plugin.Stubs
{
    public class PluginPipeline :
        IServiceProvider,
        IOrganizationServiceFactory
    {
        private readonly RemoteExecutionContext _context;

        private readonly IOrganizationService _organizationService;

        private PluginPipeline(string messageName, int stage, IOrganizationService organizationService)
        {
            // PublishAll has no primary entity; the platform names it "none".
            _context = new RemoteExecutionContext
            {
                MessageName = messageName,
                Stage = stage,
                PrimaryEntityName = "none",
                UserId = Guid.NewGuid()
            };
            _organizationService = organizationService;
        }

        public static void Run(IPlugin plugin, string messageName, int stage, IOrganizationService organizationService)
        {
            plugin.Execute(new PluginPipeline(messageName, stage, organizationService));
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext))
            {
                return _context;
            }

            return serviceType == typeof(IOrganizationServiceFactory) ? this : null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            // One organization, with no security roles: every user sees the same records.
            return _organizationService;
        }
    }
}
