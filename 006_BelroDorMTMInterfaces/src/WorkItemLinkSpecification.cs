namespace BelroDor.MTM.Interfaces
{
    /// <summary>
    /// A tag prefix (e.g. "wi" for @wi:123) whose tags become links of the given link type.
    /// </summary>
    public struct WorkItemLinkSpecification
    {
        public string Prefix { get; set; }

        public string Type { get; set; }
    }
}
