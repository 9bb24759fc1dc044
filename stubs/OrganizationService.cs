// Stands in for the Dataverse platform's organization service: entity metadata and records held in
// memory, loaded from an organization file (see stubs/organization.xml and README).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace IxbeFen.ISV.ManyToManyFetchXml_Plugin.Stubs
{
    public class OrganizationService :
        IOrganizationService
    {
        private readonly List<EntityMetadata> _entities = new List<EntityMetadata>();

        private readonly Dictionary<Guid, Entity> _records = new Dictionary<Guid, Entity>();

        // Web resource content as last published, by record id; clients read this, not the record.
        private readonly Dictionary<Guid, string> _publishedContent = new Dictionary<Guid, string>();

        public OrganizationService(XDocument organization)
        {
            Dictionary<string, List<ManyToManyRelationshipMetadata>> relationships =
                new Dictionary<string, List<ManyToManyRelationshipMetadata>>();

            foreach (XElement element in organization.Root.Elements("entity"))
            {
                EntityMetadata entity = new EntityMetadata
                {
                    LogicalName = (string)element.Attribute("name"),
                    MetadataId = Guid.NewGuid(),
                    DisplayName = MakeLabel((string)element.Attribute("displayName")),
                    DisplayCollectionName = MakeLabel((string)element.Attribute("collectionName")),
                    OwnershipType = Enum.Parse<OwnershipTypes>((string)element.Attribute("ownership")),
                    IconSmallName = (string)element.Attribute("icon")
                };

                SetInternal(entity, "PrimaryIdAttribute", (string)element.Attribute("primaryId"));
                SetInternal(entity, "PrimaryNameAttribute", (string)element.Attribute("primaryName"));
                SetInternal(entity, "CanBeInManyToMany", new BooleanManagedProperty((bool?)element.Attribute("canBeInManyToMany") ?? true));
                SetInternal(entity, "Attributes", element.Elements("attribute")
                    .Select(a => new AttributeMetadata
                    {
                        LogicalName = (string)a.Attribute("name"),
                        DisplayName = MakeLabel((string)a.Attribute("displayName"))
                    })
                    .ToArray());

                _entities.Add(entity);
                relationships.Add(entity.LogicalName, new List<ManyToManyRelationshipMetadata>());
            }

            foreach (XElement element in organization.Root.Elements("relationship"))
            {
                ManyToManyRelationshipMetadata relationship = new ManyToManyRelationshipMetadata
                {
                    SchemaName = (string)element.Attribute("schemaName"),
                    IntersectEntityName = (string)element.Attribute("intersect"),
                    IsCustomRelationship = (bool?)element.Attribute("custom"),
                    Entity1LogicalName = (string)element.Attribute("entity1"),
                    Entity1IntersectAttribute = (string)element.Attribute("entity1Attribute"),
                    Entity1AssociatedMenuConfiguration = MakeMenu(element, "entity1"),
                    Entity2LogicalName = (string)element.Attribute("entity2"),
                    Entity2IntersectAttribute = (string)element.Attribute("entity2Attribute"),
                    Entity2AssociatedMenuConfiguration = MakeMenu(element, "entity2")
                };

                // The platform lists a relationship under each of its ends, once for a self join.
                foreach (string end in new[] { relationship.Entity1LogicalName, relationship.Entity2LogicalName }.Distinct())
                {
                    relationships[end].Add(relationship);
                }
            }

            foreach (EntityMetadata entity in _entities)
            {
                SetInternal(entity, "ManyToManyRelationships", relationships[entity.LogicalName].ToArray());
            }

            foreach (XElement element in organization.Root.Elements("webresource"))
            {
                Entity webResource = new Entity("webresource", (Guid)element.Attribute("id"));
                webResource["name"] = (string)element.Attribute("name");
                Create(webResource);
            }
        }

        /// <summary>
        /// The content that clients of the web resource read, or null when it was never published.
        /// </summary>
        public string GetPublishedContent(Guid webResourceId)
        {
            return _publishedContent.TryGetValue(webResourceId, out string content) ? content : null;
        }

        public Guid Create(Entity entity)
        {
            Guid id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
            Entity record = new Entity(entity.LogicalName, id);

            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }

            record[entity.LogicalName + "id"] = id;
            _records.Add(id, record);
            return id;
        }

        public void Update(Entity entity)
        {
            // Like the platform, take the id from the primary key column when Id is not set.
            Guid id = entity.Id != Guid.Empty ? entity.Id : entity.GetAttributeValue<Guid>(entity.LogicalName + "id");

            if (!_records.TryGetValue(id, out Entity record) || record.LogicalName != entity.LogicalName)
            {
                // A missing or mismatched record gives InvalidOperationException here, while the
                // platform reports it as a FaultException<OrganizationServiceFault>.
                throw new InvalidOperationException(string.Format("{0} with id {1} does not exist.", entity.LogicalName, id));
            }

            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryByAttribute is handled, and any other query type fails this cast, while
            // the platform also accepts QueryExpression and FetchExpression. Orders, TopCount and
            // paging on the query are never read here, so results come back unsorted and unpaged.
            QueryByAttribute byAttribute = (QueryByAttribute)query;

            IEnumerable<Entity> matches = _records.Values.Where(record =>
                record.LogicalName == byAttribute.EntityName &&
                byAttribute.Attributes.Select((name, index) => record.Contains(name) && Equals(record[name], byAttribute.Values[index])).All(a => a));

            // Hand out copies holding only the asked columns, so callers cannot change stored records.
            return new EntityCollection(matches.Select(record =>
            {
                Entity copy = new Entity(record.LogicalName, record.Id);

                foreach (KeyValuePair<string, object> attribute in record.Attributes.Where(a =>
                    byAttribute.ColumnSet.AllColumns || byAttribute.ColumnSet.Columns.Contains(a.Key)))
                {
                    copy[attribute.Key] = attribute.Value;
                }

                return copy;
            }).ToList())
            {
                EntityName = byAttribute.EntityName
            };
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request.RequestName)
            {
                case "RetrieveAllEntities":
                    RetrieveAllEntitiesResponse allEntities = new RetrieveAllEntitiesResponse();
                    allEntities.Results["EntityMetadata"] = _entities.ToArray();
                    return allEntities;

                case "RetrieveEntity":
                    RetrieveEntityResponse entity = new RetrieveEntityResponse();
                    entity.Results["EntityMetadata"] = _entities.Single(a => a.MetadataId == (Guid)request["MetadataId"]);
                    return entity;

                case "PublishXml":
                    foreach (XElement webResource in XDocument.Parse((string)request["ParameterXml"]).Descendants("webresource"))
                    {
                        Guid id = Guid.Parse(webResource.Value);

                        if (!_records.TryGetValue(id, out Entity record) || record.LogicalName != "webresource")
                        {
                            throw new InvalidOperationException(string.Format("Web resource {0} does not exist.", id));
                        }

                        _publishedContent[id] = record.GetAttributeValue<string>("content");
                    }

                    return new OrganizationResponse();

                // Requests other than these three throw here, whereas the platform serves many
                // more.
                default:
                    throw new NotSupportedException(string.Format("The request {0} is not supported.", request.RequestName));
            }
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            // Retrieve always throws here, while the platform returns the record with the asked
            // columns; Delete, Associate and Disassociate below throw in the same way instead of
            // acting.
            throw new NotImplementedException();
        }

        public void Delete(string entityName, Guid id)
        {
            throw new NotImplementedException();
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotImplementedException();
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotImplementedException();
        }

        // A label left out of the file has no text in the user's language.
        private static Label MakeLabel(string text)
        {
            return text == null ? new Label() : new Label { UserLocalizedLabel = new LocalizedLabel(text, 1033) };
        }

        private static AssociatedMenuConfiguration MakeMenu(XElement relationship, string end)
        {
            return new AssociatedMenuConfiguration
            {
                Behavior = Enum.Parse<AssociatedMenuBehavior>((string)relationship.Attribute(end + "Menu")),
                Label = MakeLabel((string)relationship.Attribute(end + "Label"))
            };
        }

        // The SDK gives these metadata properties internal setters; only the platform fills them.
        private static void SetInternal(object target, string propertyName, object value)
        {
            target.GetType().GetProperty(propertyName).SetValue(target, value);
        }
    }
}
