/*
 * Immutable description of a link from a local test case to an artifact: its id, its type, the tag
 * it was read from, an optional label and a link prefix. Every value is stored as given, without
 * validation.
 */
using System.Xml.Serialization;
using Gherkin;
using Gherkin.Ast;
using BelroDor.AzureDevOps.Configuration;
using BelroDor.AzureDevOps.Projects;
using BelroDor.AzureDevOps.Synchronization;
using BelroDor.AzureDevOps.Analyzing;
using BelroDor.AzureDevOps.Utils;

namespace BelroDor.AzureDevOps.Parsing
{
    public class ArtifactLink
    {
        /// <summary>
        /// Default artifact type, used when a link names no specific type.
        /// </summary>
        public const string GeneralWorkItemArtifactType = "__workItem";

        public string ArtifactId { get; }
        
        public string ArtifactType { get; }
        
        public ILocalTestCaseTag SourceTag { get; }
        
        public string Label { get; }
        
        public string LinkPrefix { get; }

        public ArtifactLink(string artifactId, string artifactType = GeneralWorkItemArtifactType, ILocalTestCaseTag sourceTag = null, string label = null, string linkPrefix = null)
        {
            ArtifactId = artifactId;
            ArtifactType = artifactType;
            SourceTag = sourceTag;
            Label = label;
            LinkPrefix = linkPrefix;
        }
    }
}
