using System;
using System.Text.Json;

namespace Fendania.Core.Net;

/// <summary>Error response from the Fendania API, with its status code, error code and parsed body.</summary>
public sealed class FendaniaApiException : Exception
{
    /// <summary>
    /// Trim drops the trailing space when errorCode is empty, so status 404 with code "" gives the
    /// message "404".
    /// </summary>
    public FendaniaApiException(int statusCode, string errorCode, JsonDocument? details = null)
        : base($"{statusCode} {errorCode}".Trim())
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
        Details = details;
    }

    public int StatusCode { get; }
    public string ErrorCode { get; }
    public JsonDocument? Details { get; }
}

public sealed record CleanupResponse(string Text, string Engine, int ServerMs, int ClientMs);
