/*
 * Carries the HTTP status and optional Retry-After delay of failed service calls.
 */
using System.Net;

namespace Rentaro.Desktop;

sealed class ServiceException(string message, HttpStatusCode statusCode, TimeSpan? retryAfter = null) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
    public TimeSpan? RetryAfter { get; } = retryAfter;
    /// <summary>
    /// True for 408, 429 and 500 through 599.
    /// </summary>
    public bool IsTransient => StatusCode is HttpStatusCode.RequestTimeout or
        HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError and <= (HttpStatusCode)599;
}

sealed class ApiProtocolException(string message, Exception? innerException = null) : IOException(message, innerException)
{
}
