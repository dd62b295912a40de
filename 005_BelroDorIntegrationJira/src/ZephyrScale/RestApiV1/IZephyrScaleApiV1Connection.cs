/*
 * A REST API connection that also exposes the typed ZephyrScaleApiV1 client through its Api
 * property.
 */
#nullable disable

using BelroDor.Configuration;
using BelroDor.Integration.RestApiServices;

namespace BelroDor.Integration.Jira.ZephyrScale.RestApiV1
{
    public interface IZephyrScaleApiV1Connection : IRestApiConnection
    {
        ZephyrScaleApiV1 Api { get; }
    }
}
