/*
 * Rebuilds an XML web resource that describes every many-to-many relationship whenever all
 * customizations are published. Each run reads the relationship metadata of all tables as if
 * published, keeps each intersect table once, and for each side looks up the primary id and name
 * columns, icon and shown name, fetching column labels through a per-table cache held in a field.
 * FormFetchXml then turns each relationship into a fetch element with two link-entity children
 * aliased LK1 and LK2. WriteToWebResource stores the document base64-encoded, updating the record
 * if one with the fixed name exists and creating it otherwise, then publishes only that record.
 * The cache is cleared at the start of every run, and the handler holds a lock on it for the whole
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;

namespace IxbeFen.ISV.ManyToManyFetchXml_Plugin
{
    /// <summary>
    /// Registers one handler with the Plugin base and carries the metadata cache between the steps
    /// of a run.
    /// </summary>
    public class PostPublishAll :
        Plugin
    {
        /// <summary>
        /// Tables with their column metadata, filled only by GetAttributeDisplayName and emptied at
        /// the start of each RetrieveManyToManyRelationship. It is also the lock object in
        /// ExecutePostPublishAll, so it must keep the same instance and never be reassigned.
        /// </summary>
        protected List<EntityMetadata> _entityMetadataList =
            new List<EntityMetadata>();

        public PostPublishAll()
            : base(typeof(PostPublishAll))
        {
            // The tuple holds stage 40 (post-operation), the PublishAll message, no table name,
            // and the handler to run.
            RegisteredEvents.Add(new Tuple<int, string, string, Action<LocalPluginContext>>(40, "PublishAll", null, new Action<LocalPluginContext>(this.ExecutePostPublishAll)));
        }

        protected void ExecutePostPublishAll(LocalPluginContext localContext)
        {
            if (localContext == null)
                throw new ArgumentNullException("localContext");

            // The platform reuses one instance for many runs, some at once, so the runs take turns
            // on the cached metadata.
            lock (_entityMetadataList)
            {
                RetrieveManyToManyRelationship(localContext.OrganizationService);
            }
        }

        /// <summary>
        /// Walks every table's many-to-many relationships and gathers them into a map keyed by
        /// intersect table name. A relationship is listed under both of its tables, so the
        /// ContainsKey check keeps the first one seen: a link between account and contact is built
        /// while visiting whichever table comes first and skipped when visiting the other. The
        /// finished map is then serialized and written out.
        /// </summary>
        public void RetrieveManyToManyRelationship(IOrganizationService orgSvc)
        {
            Dictionary<string, ManyToManyRelationship> manyToManyLookup =
                new Dictionary<string, ManyToManyRelationship>();

            // Labels may have changed since the last run, so each run reads the metadata afresh.
            _entityMetadataList.Clear();

            // The Relationships filter returns relationship metadata but not columns, which is why
            // column labels are fetched separately per table in GetAttributeDisplayName.
            RetrieveAllEntitiesRequest retrieveAllEntitiesRequest = new RetrieveAllEntitiesRequest()
            {
                EntityFilters = EntityFilters.Relationships,
                RetrieveAsIfPublished = true
            };

            RetrieveAllEntitiesResponse retrieveAllEntitiesResponse =
                (RetrieveAllEntitiesResponse)orgSvc.Execute(retrieveAllEntitiesRequest);

            foreach (EntityMetadata em in retrieveAllEntitiesResponse.EntityMetadata)
            {
                // Only tables that can take part in many-to-many relationships, have at least one,
                // and are user or organization owned are scanned for relationships.
                if (em.CanBeInManyToMany.Value &&
                    em.ManyToManyRelationships.Length > 0 &&
                    (em.OwnershipType == OwnershipTypes.UserOwned || em.OwnershipType == OwnershipTypes.OrganizationOwned))
                {
                    foreach (ManyToManyRelationshipMetadata mm in em.ManyToManyRelationships)
                    {
                        if (!manyToManyLookup.ContainsKey(mm.IntersectEntityName))
                        {
                            ManyToManyRelationship mmr = new ManyToManyRelationship()
                            {
                                IntersectEntityName = mm.IntersectEntityName,
                                SchemaName = mm.SchemaName,
                                IsCustomRelationship = mm.IsCustomRelationship ?? false,
                                Entity1LogicalName = mm.Entity1LogicalName,
                                Entity1IntersectAttribute = mm.Entity1IntersectAttribute,
                                Entity2LogicalName = mm.Entity2LogicalName,
                                Entity2IntersectAttribute = mm.Entity2IntersectAttribute,
                            };

                            // Both sides are found by a linear search of the full response;
                            // FirstOrDefault yields null when no table has that logical name.
                            EntityMetadata EntityOnePresent = retrieveAllEntitiesResponse.EntityMetadata.Where(a => a.LogicalName == mm.Entity1LogicalName).FirstOrDefault();

                            EntityMetadata EntityTwoPresent = retrieveAllEntitiesResponse.EntityMetadata.Where(a => a.LogicalName == mm.Entity2LogicalName).FirstOrDefault();

                            // The relationship is kept when at least one side is user or
                            // organization owned; otherwise nothing is added, and a later listing
                            // of the same relationship is checked again with the same outcome.
                            if (EntityOnePresent.OwnershipType == OwnershipTypes.UserOwned ||
                                EntityOnePresent.OwnershipType == OwnershipTypes.OrganizationOwned ||
                                EntityTwoPresent.OwnershipType == OwnershipTypes.UserOwned ||
                                EntityTwoPresent.OwnershipType == OwnershipTypes.OrganizationOwned)
                            {
                                if (EntityOnePresent != null)
                                {
                                    mmr.Entity1PrimaryIdAttribute = EntityOnePresent.PrimaryIdAttribute;
                                    mmr.Entity1PrimaryIdAttributeDisplay = EntityOnePresent.PrimaryIdAttribute;
                                    mmr.Entity1PrimaryNameAttribute = EntityOnePresent.PrimaryNameAttribute;
                                    // Costs one server round trip per table the first time in a
                                    // run and then reads from the cache, so a table shared by many
                                    // relationships is fetched once.
                                    mmr.Entity1PrimaryNameAttributeDisplay =
                                        GetAttributeDisplayName(
                                        EntityOnePresent.MetadataId.Value,
                                        EntityOnePresent.PrimaryNameAttribute,
                                        orgSvc);

                                    mmr.Entity1IconSmallName = EntityOnePresent.IconSmallName;

                                    // Mirrors how the associated menu labels this side: a custom
                                    // label, the plural collection name, or otherwise the singular
                                    // display name; the logical name where a label has no text in
                                    // the user's language.
                                    if (mm.Entity1AssociatedMenuConfiguration.Behavior == AssociatedMenuBehavior.UseLabel)
                                    {
                                        mmr.Entity1DisplayName = mm.Entity1AssociatedMenuConfiguration.Label.UserLocalizedLabel?.Label ?? EntityOnePresent.LogicalName;
                                    }
                                    else if (mm.Entity1AssociatedMenuConfiguration.Behavior == AssociatedMenuBehavior.UseCollectionName)
                                    {
                                        mmr.Entity1DisplayName = EntityOnePresent.DisplayCollectionName.UserLocalizedLabel?.Label ?? EntityOnePresent.LogicalName;
                                    }
                                    else
                                    {
                                        mmr.Entity1DisplayName = EntityOnePresent.DisplayName.UserLocalizedLabel?.Label ?? EntityOnePresent.LogicalName;
                                    }
                                }

                                if (EntityTwoPresent != null)
                                {
                                    mmr.Entity2PrimaryIdAttribute = EntityTwoPresent.PrimaryIdAttribute;
                                    mmr.Entity2PrimaryIdAttributeDisplay = EntityTwoPresent.PrimaryIdAttribute;
                                    mmr.Entity2PrimaryNameAttribute = EntityTwoPresent.PrimaryNameAttribute;
                                    mmr.Entity2PrimaryNameAttributeDisplay =
                                        GetAttributeDisplayName(
                                        EntityTwoPresent.MetadataId.Value,
                                        EntityTwoPresent.PrimaryNameAttribute,
                                        orgSvc);

                                    mmr.Entity2IconSmallName = EntityTwoPresent.IconSmallName;

                                    // Side 2 is labelled by the same three rules as side 1, from
                                    // its own menu configuration.
                                    if (mm.Entity2AssociatedMenuConfiguration.Behavior == AssociatedMenuBehavior.UseLabel)
                                    {
                                        mmr.Entity2DisplayName = mm.Entity2AssociatedMenuConfiguration.Label.UserLocalizedLabel?.Label ?? EntityTwoPresent.LogicalName;
                                    }
                                    else if (mm.Entity2AssociatedMenuConfiguration.Behavior == AssociatedMenuBehavior.UseCollectionName)
                                    {
                                        mmr.Entity2DisplayName = EntityTwoPresent.DisplayCollectionName.UserLocalizedLabel?.Label ?? EntityTwoPresent.LogicalName;
                                    }
                                    else
                                    {
                                        mmr.Entity2DisplayName = EntityTwoPresent.DisplayName.UserLocalizedLabel?.Label ?? EntityTwoPresent.LogicalName;
                                    }
                                }

                                // Entries are added only here, after both sides are filled, so the
                                // map never holds a half-built relationship.
                                manyToManyLookup.Add(mm.IntersectEntityName, mmr);
                            }
                        }
                    }
                }
            }

            // The document is built completely before anything is written, so a failure while
            // building leaves the stored web resource unchanged.
            XDocument fetchXML = FormFetchXml(manyToManyLookup);

            WriteToWebResource(fetchXML, orgSvc);
        }

        /// <summary>
        /// Builds a root element with one fetch child per relationship, in the map's enumeration
        /// order; an empty map gives a bare root. Each fetch holds an entity element named after
        /// the intersect table, containing two link-entity elements, one per side, and each link
        /// holds the primary id column marked isPk, the primary name column, and an order on the
        /// name column.
        /// </summary>
        public XDocument FormFetchXml(
            Dictionary<string, ManyToManyRelationship> metadata)
        {
            string xmlSchema = "<root></root>";

            XDocument doc = XDocument.Parse(xmlSchema);

            foreach (ManyToManyRelationship mmr in metadata.Values)
            {
                var attributeE1XMLPK =
                    new XElement("attribute",
                        new XAttribute("name", mmr.Entity1PrimaryIdAttribute),
                        new XAttribute("displayName", mmr.Entity1PrimaryIdAttributeDisplay),
                        new XAttribute("isPk", true));

                var attributeE1XML =
                                    new XElement("attribute",
                                    new XAttribute("name", mmr.Entity1PrimaryNameAttribute),
                                    new XAttribute("displayName", mmr.Entity1PrimaryNameAttributeDisplay),
                                    new XAttribute("isPk", false));

                var orderE1 = new XElement("order", new XAttribute("attribute", mmr.Entity1PrimaryNameAttribute));

                // from is the linked table's primary id and to is the intersect column, which
                // joins that side's table to the intersect table. A null icon becomes an empty
                // string because XAttribute does not accept a null value; the other values are
                // passed as they are.
                var linkE1 = new XElement("link-entity",
                    new XAttribute("name", mmr.Entity1LogicalName),
                    new XAttribute("displayName", mmr.Entity1DisplayName),
                    new XAttribute("icon", string.IsNullOrEmpty(mmr.Entity1IconSmallName) ? string.Empty : mmr.Entity1IconSmallName),
                    new XAttribute("from", mmr.Entity1PrimaryIdAttribute),
                    new XAttribute("to", mmr.Entity1IntersectAttribute),
                    new XAttribute("alias", "LK1"));

                linkE1.Add(attributeE1XMLPK, attributeE1XML, orderE1);

                var attributeE2XMLPK =
                    new XElement("attribute",
                        new XAttribute("name", mmr.Entity2PrimaryIdAttribute),
                        new XAttribute("displayName", mmr.Entity2PrimaryIdAttributeDisplay),
                        new XAttribute("isPk", true));

                var attributeE2XML =
                    new XElement("attribute",
                        new XAttribute("name", mmr.Entity2PrimaryNameAttribute),
                        new XAttribute("displayName", mmr.Entity2PrimaryNameAttributeDisplay),
                        new XAttribute("isPk", false));

                var orderE2 = new XElement("order", new XAttribute("attribute", mmr.Entity2PrimaryNameAttribute));

                var linkE2 = new XElement("link-entity",
                    new XAttribute("name", mmr.Entity2LogicalName),
                    new XAttribute("displayName", mmr.Entity2DisplayName),
                    new XAttribute("icon", string.IsNullOrEmpty(mmr.Entity2IconSmallName) ? string.Empty : mmr.Entity2IconSmallName),
                    new XAttribute("from", mmr.Entity2PrimaryIdAttribute),
                    new XAttribute("to", mmr.Entity2IntersectAttribute),
                    new XAttribute("alias", "LK2"));

                linkE2.Add(attributeE2XMLPK, attributeE2XML, orderE2);

                var entity = new XElement("entity",
                    new XAttribute("name", mmr.IntersectEntityName),
                    new XAttribute("displayName", string.Format("{0}-{1}", mmr.Entity1DisplayName, mmr.Entity2DisplayName)),
                    new XAttribute("isCustomRelationship", mmr.IsCustomRelationship),
                    linkE1,
                    linkE2);

                var fetch = new XElement("fetch", new XAttribute("mapping", "logical"),
                    new XAttribute("version", "1.0"));

                fetch.Add(entity);

                doc.Root.Add(fetch);
            }

            return doc;
        }

        /// <summary>
        /// Caches attribute metadata per entity in a field, so each entity's attributes are fetched
        /// from the server once per run, not once per relationship.
        /// </summary>
        private string GetAttributeDisplayName(Guid entityMetadataId, string attributeLogicalName,
            IOrganizationService orgSvc)
        {
            // Stays empty when the table's metadata could not be loaded or has no columns.
            string attributeDisplay = string.Empty;

            EntityMetadata em = null;

            // On a miss, the table is fetched by its metadata id with its columns and added to the
            // cache; on a hit, the cached copy is reused.
            if (_entityMetadataList.Where(a => a.MetadataId == entityMetadataId).Count() == 0)
            {
                RetrieveEntityRequest retreiveEntityRequest = new RetrieveEntityRequest
                {
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes,
                    MetadataId = entityMetadataId
                };

                RetrieveEntityResponse retreiveEntityResponse = (RetrieveEntityResponse)orgSvc.Execute(retreiveEntityRequest);

                em = retreiveEntityResponse.EntityMetadata;

                _entityMetadataList.Add(retreiveEntityResponse.EntityMetadata);
            }
            else
            {
                em = _entityMetadataList.Where(a => a.MetadataId == entityMetadataId).FirstOrDefault();
            }

            if (em != null &&
                em.Attributes.Count() > 0)
            {
                // Picks the column by logical name and uses its label in the user's language,
                // falling back to the logical name when that label is missing.
                AttributeMetadata am = em.Attributes.Where(a => a.LogicalName == attributeLogicalName).FirstOrDefault();

                attributeDisplay = am.DisplayName.UserLocalizedLabel != null ? am.DisplayName.UserLocalizedLabel.Label : am.LogicalName;
            }

            return attributeDisplay;
        }

        private void WriteToWebResource(XDocument FetchXML,
            IOrganizationService orgSvc)
        {
            // The record is looked up by this fixed name, so it must stay the same from run to run
            // for updates to find the existing record.
            string webResourceName = "mtm_/XML/ManyToManyFetchXML";

            var webResourceId = Guid.Empty;

            var query = new QueryByAttribute
            {
                ColumnSet = new ColumnSet("name"),
                EntityName = "webresource"
            };

            query.Attributes.Add("name");
            query.Values.Add(webResourceName);

            EntityCollection wr = orgSvc.RetrieveMultiple(query);

            int WEBRESOURCETYPE = 4; // XML.

            // Load the file to a web resource record.
            Entity webResource = new Entity();
            webResource.LogicalName = "webresource";

            webResource["displayname"] = webResourceName;
            // DateTime.Now is the server's local time, written in the server culture's format.
            webResource["description"] = string.Format("{0} modified on {1}", webResourceName, DateTime.Now.ToString());

            webResource["content"] = getEncodedFileContents(FetchXML);

            webResource["webresourcetype"] = new OptionSetValue() { Value = WEBRESOURCETYPE };

            // When records match, the first one is updated. The name is set only when creating,
            // because an update finds the record by that name and leaves it as it is.
            if (wr != null &&
                wr.Entities.Count > 0)
            {
                // Update the web resource.
                webResource["webresourceid"] =
                    wr.Entities[0].Id;

                orgSvc.Update(webResource);

                webResourceId = wr.Entities[0].Id;
            }
            else
            {
                // Create the web resource.
                webResource["name"] = webResourceName;

                webResourceId = orgSvc.Create(webResource);
            }

            // Runs after both create and update, so the new content takes effect without a
            // separate publish.
            PublishWebResource(webResourceId, orgSvc);
        }

        // Converts the file contents to a base64 encoded string.
        private string getEncodedFileContents(XDocument xDOC)
        {
            // XDocument.ToString indents the XML and leaves out any XML declaration; the web
            // resource content field takes the resulting UTF-8 bytes as base64.
            byte[] binaryData = Encoding.UTF8.GetBytes(xDOC.ToString());

            return System.Convert.ToBase64String(
            binaryData, 0, binaryData.Length);
        }

        // Publish web resource.
        private void PublishWebResource(Guid webResourceId,
            IOrganizationService orgSvc)
        {
            OrganizationRequest request = new OrganizationRequest();

            request.RequestName = "PublishXml";

            // The parameter lists only this web resource's id, so this publish covers that single
            // record and not the other customizations.
            request["ParameterXml"] = string.Format(
                "<importexportxml>" +
                "<webresources>" +
                "<webresource>{0}</webresource>" +
                "</webresources>" +
                "</importexportxml>",
                webResourceId.ToString());
            orgSvc.Execute(request);
        }
    }
}
