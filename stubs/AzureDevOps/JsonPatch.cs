// Stand-in for the JSON patch types of the Azure DevOps client libraries
// (Microsoft.VisualStudio.Services.WebApi.Patch(.Json), not served): the change documents sent to
// create and update work items.
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    public enum Operation
    {
        Add,
        Remove,
        Replace,
        Test
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        public Operation Operation { get; set; }
        public string Path { get; set; }
        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }
}
