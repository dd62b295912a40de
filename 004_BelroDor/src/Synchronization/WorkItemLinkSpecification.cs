namespace BelroDor.Synchronization
{
    /// <summary>
    /// A tag prefix that specifies links of a type (the older form of
    /// <see cref="ResourceLinkSpecification"/>).
    /// </summary>
    public struct WorkItemLinkSpecification
    {
        public string Prefix { get; set; }

        public string Type { get; set; }

        public string LinkTemplate { get; set; }
    }
}
