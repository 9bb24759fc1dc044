/*
 * Runs PostPublishAll end to end through the stub pipeline and the in-memory organization service,
 * then inspects the web resource it leaves behind. RunPublishAll fills the Organization template
 * with optional webresource elements, fires PublishAll at stage 40 and returns the service. The
 * facts then read the single webresource record and decode its published Base64 content back into
 * FetchXML. A theory checks that any other message or stage never touches the service.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

using IxbeFen.ISV.ManyToManyFetchXml_Plugin.Stubs;

namespace IxbeFen.ISV.ManyToManyFetchXml_Plugin.Tests
{
    public class PostPublishAllTests
    {
        /// <summary>
        /// The update test seeds a record with this name and expects that same id back, with no
        /// second record.
        /// </summary>
        private const string WebResourceName = "mtm_/XML/ManyToManyFetchXML";

        // account-contact and contact-project are listed by both ends; project-team only by project,
        // since a team is team owned; team-region by neither, since a region cannot be in
        // many-to-many. Contact's menu label, project's collection name and team's display name have
        // no text in the user's language.
        private const string Organization =
            "<organization>" +
            "<entity name='account' displayName='Account' collectionName='Accounts' ownership='UserOwned' primaryId='accountid' primaryName='name'>" +
            "<attribute name='name' displayName='Account Name' /></entity>" +
            "<entity name='contact' displayName='Contact' collectionName='Contacts' ownership='UserOwned' primaryId='contactid' primaryName='fullname'>" +
            "<attribute name='fullname' /></entity>" +
            "<entity name='project' displayName='Project' ownership='OrganizationOwned' primaryId='projectid' primaryName='name'>" +
            "<attribute name='name' displayName='Project Name' /></entity>" +
            "<entity name='team' collectionName='Teams' ownership='TeamOwned' primaryId='teamid' primaryName='name'>" +
            "<attribute name='name' displayName='Team Name' /></entity>" +
            "<entity name='region' displayName='Region' collectionName='Regions' ownership='UserOwned' primaryId='regionid' primaryName='name' canBeInManyToMany='false'>" +
            "<attribute name='name' displayName='Region Name' /></entity>" +
            "<relationship schemaName='account_contact' intersect='account_contact' entity1='account' entity1Attribute='accountid' entity1Menu='UseCollectionName'" +
            " entity2='contact' entity2Attribute='contactid' entity2Menu='UseLabel' entity2Label='Partners' />" +
            "<relationship schemaName='contact_project' intersect='contact_project' entity1='contact' entity1Attribute='contactid' entity1Menu='UseLabel'" +
            " entity2='project' entity2Attribute='projectid' entity2Menu='UseCollectionName' />" +
            "<relationship schemaName='project_team' intersect='project_team' entity1='project' entity1Attribute='projectid' entity1Menu='DoNotDisplay'" +
            " entity2='team' entity2Attribute='teamid' entity2Menu='DoNotDisplay' />" +
            "<relationship schemaName='team_region' intersect='team_region' entity1='team' entity1Attribute='teamid' entity1Menu='DoNotDisplay'" +
            " entity2='region' entity2Attribute='regionid' entity2Menu='DoNotDisplay' />" +
            "{0}</organization>";

        /// <summary>
        /// webResources replaces {0} inside the root element; string.Empty gives an organization
        /// with no web resource records.
        /// </summary>
        private static OrganizationService RunPublishAll(string webResources)
        {
            OrganizationService organizationService = new OrganizationService(XDocument.Parse(string.Format(Organization, webResources)));
            PluginPipeline.Run(new PostPublishAll(), "PublishAll", 40, organizationService);
            return organizationService;
        }

        /// <summary>
        /// Assert.Single fails both when the plug-in created no record and when it created one
        /// beside an existing one.
        /// </summary>
        private static Entity SingleWebResource(OrganizationService organizationService)
        {
            return Assert.Single(organizationService.RetrieveMultiple(
                new QueryByAttribute("webresource") { ColumnSet = new ColumnSet(true) }).Entities);
        }

        /// <summary>
        /// GetPublishedContent gives null when nothing was published, and Convert.FromBase64String
        /// then throws ArgumentNullException, so a missing publish fails the test here.
        /// </summary>
        private static XDocument PublishedFetchXml(OrganizationService organizationService, Guid webResourceId)
        {
            return XDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(organizationService.GetPublishedContent(webResourceId))));
        }

        [Fact]
        public void CreatesAndPublishesTheWebResourceWhenAbsent()
        {
            OrganizationService organizationService = RunPublishAll(string.Empty);

            Entity webResource = SingleWebResource(organizationService);
            Assert.Equal(WebResourceName, webResource["name"]);
            Assert.Equal(4, webResource.GetAttributeValue<OptionSetValue>("webresourcetype").Value);

            XDocument fetchXml = PublishedFetchXml(organizationService, webResource.Id);
            // Each relationship appears once, although two of them are listed under both their
            // entities. Traced per end: account uses its collection name "Accounts", contact uses
            // its label "Partners", giving "Accounts-Partners". Where the menu label or collection
            // name has no text, the logical name is expected, as in "contact-project". For
            // DoNotDisplay the display name is expected, falling back to "team".
            Assert.Equal(
                new[] { "account_contact:Accounts-Partners", "contact_project:contact-project", "project_team:Project-team" },
                fetchXml.Descendants("entity").Select(a => a.Attribute("name").Value + ":" + a.Attribute("displayName").Value));

            // Account Name is the label in the user's language; fullname has none.
            Assert.Equal(
                new[] { "Account Name", "fullname", "fullname", "Project Name", "Project Name", "Team Name" },
                fetchXml.Descendants("attribute").Where(a => a.Attribute("isPk").Value == "false").Select(a => a.Attribute("displayName").Value));
        }

        [Fact]
        public void UpdatesAndPublishesTheWebResourceWhenPresent()
        {
            // A fresh id placed in the file lets the test tell an update of this record apart from
            // the creation of a new one.
            Guid webResourceId = Guid.NewGuid();

            OrganizationService organizationService = RunPublishAll(
                string.Format("<webresource id='{0}' name='{1}' />", webResourceId, WebResourceName));

            Entity webResource = SingleWebResource(organizationService);
            Assert.Equal(webResourceId, webResource.Id);
            Assert.Equal(WebResourceName, webResource["name"]);
            // The update path publishes the same three fetches as the create path.
            Assert.Equal(3, PublishedFetchXml(organizationService, webResourceId).Descendants("fetch").Count());
        }

        [Theory]
        [InlineData("Publish", 40)]
        [InlineData("PublishAll", 20)]
        public void IgnoresOtherMessagesAndStages(string messageName, int stage)
        {
            // Any read or write fails the test.
            PluginPipeline.Run(new PostPublishAll(), messageName, stage, DispatchProxy.Create<IOrganizationService, UnusableService>());
        }

        /// <summary>
        /// Not sealed and with a parameterless constructor, as DispatchProxy.Create requires of the
        /// proxy type.
        /// </summary>
        public class UnusableService :
            DispatchProxy
        {
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // The exception carries the called method's name, so a failing run shows which
                // call the plug-in made.
                throw new InvalidOperationException(targetMethod.Name + " was called.");
            }
        }
    }
}
