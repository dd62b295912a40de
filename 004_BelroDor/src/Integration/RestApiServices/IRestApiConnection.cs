/*
 * Disposable REST connection that exposes its tracer and runs typed GET and send calls.
 */
using BelroDor.Tracing;
using System;
using System.Net.Http;

namespace BelroDor.Integration.RestApiServices;

public interface IRestApiConnection : IDisposable
{
    IBelroDorTracer Tracer { get; }
    TData ExecuteGet<TData>(string endpoint);
    
    /// <summary>
    /// acceptResponseAbove200 is false unless the caller sets it.
    /// </summary>
    RestApiResponse<TData> ExecuteSend<TData>(string endpoint, object data, HttpMethod httpMethod, bool acceptResponseAbove200 = false);
}
