/*
 * Mutable description of a relation type; RelationTypes looks entries up by Name or ReferenceName.
 */
namespace BelroDor.Integration.TestCaseManagement
{
    public class RelationType
    {
        public string Name { get; set; }
        public string ReferenceName { get; set; }
        public string ReverseReferenceName { get; set; }
    }
}
