/*
 * Holds one many-to-many relationship flattened into strings and a flag: the intersect table and,
 * for each of the two sides, its logical and shown names, icon, the intersect column that points
 * at it, and its primary id and name columns with their labels. PostPublishAll fills these from
 * table metadata and reads them back to build one fetch element per relationship.
 */
namespace IxbeFen.ISV.ManyToManyFetchXml_Plugin
{
    public class ManyToManyRelationship
    {
        public string IntersectEntityName { get; set; }

        public bool IsCustomRelationship { get; set; }

        public string SchemaName { get; set; }

        public string Entity1LogicalName { get; set; }

        public string Entity1DisplayName { get; set; }

        public string Entity1IconSmallName { get; set; }

        public string Entity1IntersectAttribute { get; set; }

        public string Entity1PrimaryIdAttribute { get; set; }

        /// <summary>
        /// When filled from metadata this gets the same logical name as Entity1PrimaryIdAttribute,
        /// not a label; the Entity2 counterpart is set the same way.
        /// </summary>
        public string Entity1PrimaryIdAttributeDisplay { get; set; }

        public string Entity1PrimaryNameAttribute { get; set; }

        public string Entity1PrimaryNameAttributeDisplay { get; set; }

        public string Entity2LogicalName { get; set; }

        public string Entity2DisplayName { get; set; }

        public string Entity2IconSmallName { get; set; }

        public string Entity2IntersectAttribute { get; set; }

        public string Entity2PrimaryIdAttribute { get; set; }

        public string Entity2PrimaryIdAttributeDisplay { get; set; }

        public string Entity2PrimaryNameAttribute { get; set; }

        public string Entity2PrimaryNameAttributeDisplay { get; set; }
    }
}
