using System.Net;

namespace BelroDor.Integration.RestApiServices;

/// <summary>
/// The answer of a REST API call: its status, message and the deserialized data.
/// </summary>
public class RestApiResponse<TData>
{
    public HttpStatusCode StatusCode { get; set; }
    public string ResponseMessage { get; set; }
    public TData ResponseData { get; set; }
}
