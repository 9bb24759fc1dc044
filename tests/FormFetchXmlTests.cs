/*
 * Checks PostPublishAll.FormFetchXml, which turns a dictionary of many-to-many relationships into
 * an XML document. Two relationships are built by a helper whose fields all derive from the entity
 * names. Each resulting element is flattened into a name(attr=value,...) string, and the strings
 * are compared in document order. A last check shows that an empty dictionary gives a root with no
 * child nodes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Xunit;

namespace IxbeFen.ISV.ManyToManyFetchXml_Plugin.Tests
{
    public class FormFetchXmlTests
    {
        /// <summary>
        /// Every value comes from the entity names, so for "a" the intersect attribute is "aref",
        /// the primary id "aid" and the display name "a side". Entity2IconSmallName is never set,
        /// which is why the second link-entity expects an empty icon.
        /// </summary>
        private static ManyToManyRelationship Relationship(string intersect, string one, string two)
        {
            return new ManyToManyRelationship
            {
                IntersectEntityName = intersect,
                IsCustomRelationship = true,
                Entity1LogicalName = one,
                Entity1DisplayName = one + " side",
                Entity1IconSmallName = one + ".png",
                Entity1IntersectAttribute = one + "ref",
                Entity1PrimaryIdAttribute = one + "id",
                Entity1PrimaryIdAttributeDisplay = one + "id label",
                Entity1PrimaryNameAttribute = one + "name",
                Entity1PrimaryNameAttributeDisplay = one + "name label",
                Entity2LogicalName = two,
                Entity2DisplayName = two + " side",
                Entity2IntersectAttribute = two + "ref",
                Entity2PrimaryIdAttribute = two + "id",
                Entity2PrimaryIdAttributeDisplay = two + "id label",
                Entity2PrimaryNameAttribute = two + "name",
                Entity2PrimaryNameAttributeDisplay = two + "name label"
            };
        }

        private static string Describe(XElement element)
        {
            // Attributes keep their written order, so these assertions also fix the order in which
            // FormFetchXml writes them. For example, an order element on aname becomes
            // "order(attribute=aname)". Child elements and text are left out.
            return element.Name + "(" + string.Join(",", element.Attributes().Select(a => a.Name + "=" + a.Value)) + ")";
        }

        [Fact]
        public void EachRelationshipBecomesOneFetchWithBothSidesLinked()
        {
            Dictionary<string, ManyToManyRelationship> relationships = new Dictionary<string, ManyToManyRelationship>
            {
                { "a_b", Relationship("a_b", "a", "b") },
                { "c_d", Relationship("c_d", "c", "d") }
            };

            XDocument document = new PostPublishAll().FormFetchXml(relationships);

            List<XElement> fetches = document.Root.Elements().ToList();
            // One fetch per dictionary entry, in the dictionary's enumeration order, which is why
            // fetches[1] is expected to be c_d.
            Assert.Equal(new[] { "fetch(mapping=logical,version=1.0)", "fetch(mapping=logical,version=1.0)" }, fetches.Select(Describe));

            XElement entity = Assert.Single(fetches[0].Elements());
            // The display name joins both sides' display names with a hyphen, so "a side" and "b
            // side" give "a side-b side".
            Assert.Equal("entity(name=a_b,displayName=a side-b side,isCustomRelationship=true)", Describe(entity));
            // Descendants walks depth first, so each link-entity is followed by its own children:
            // the primary id marked isPk=true, the primary name marked isPk=false, then an order
            // on the primary name. Each link joins from the side's primary id to its intersect
            // attribute.
            Assert.Equal(
                new[]
                {
                    "link-entity(name=a,displayName=a side,icon=a.png,from=aid,to=aref,alias=LK1)",
                    "attribute(name=aid,displayName=aid label,isPk=true)",
                    "attribute(name=aname,displayName=aname label,isPk=false)",
                    "order(attribute=aname)",
                    "link-entity(name=b,displayName=b side,icon=,from=bid,to=bref,alias=LK2)",
                    "attribute(name=bid,displayName=bid label,isPk=true)",
                    "attribute(name=bname,displayName=bname label,isPk=false)",
                    "order(attribute=bname)"
                },
                entity.Descendants().Select(Describe));
            Assert.Equal("c_d", fetches[1].Element("entity").Attribute("name").Value);

            // Nodes rather than Elements, so even whitespace or comments under the root would fail
            // this.
            Assert.Empty(new PostPublishAll().FormFetchXml(new Dictionary<string, ManyToManyRelationship>()).Root.Nodes());
        }
    }
}
