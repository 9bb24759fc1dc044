/*
 * Loads the organization file at the path in args[0] into the in-memory organization service and
 * fires the PostPublishAll plug-in for PublishAll at stage 40. It then reads back every web
 * resource record with all its columns. For each one it prints the record's fields and its
 * published content, decoded from Base64 and then UTF-8.
 */
using System;
using System.Text;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

using IxbeFen.ISV.ManyToManyFetchXml_Plugin.Stubs;

namespace IxbeFen.ISV.ManyToManyFetchXml_Plugin.Example
{
    /// <summary>
    /// Runs PublishAll on the organization file named on the command line, as the platform would,
    /// and prints the web resources the plug-in left behind.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            OrganizationService organizationService = new OrganizationService(XDocument.Load(args[0]));

            PluginPipeline.Run(new PostPublishAll(), "PublishAll", 40, organizationService);

            EntityCollection webResources = organizationService.RetrieveMultiple(
                new QueryByAttribute("webresource") { ColumnSet = new ColumnSet(true) });

            foreach (Entity webResource in webResources.Entities)
            {
                Console.WriteLine("id:              {0}", webResource.Id);
                Console.WriteLine("name:            {0}", webResource.GetAttributeValue<string>("name"));
                Console.WriteLine("displayname:     {0}", webResource.GetAttributeValue<string>("displayname"));
                Console.WriteLine("description:     {0}", webResource.GetAttributeValue<string>("description"));
                // The ?. gives null, printed as an empty value, when the record has no type set.
                Console.WriteLine("webresourcetype: {0}", webResource.GetAttributeValue<OptionSetValue>("webresourcetype")?.Value);

                // Read from the service's published store rather than the record's content column,
                // so this shows only what a PublishXml request copied there.
                string published = organizationService.GetPublishedContent(webResource.Id);

                Console.WriteLine(published == null
                    ? "not published"
                    : "published content:" + Environment.NewLine + Encoding.UTF8.GetString(Convert.FromBase64String(published)));
            }
        }
    }
}
