using System;
using System.Net;

namespace Lormenex.Services;

/// <summary>Erreur renvoyée par le service</summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Status keeps the HTTP code next to the message for callers that branch on it.
    /// </summary>
    public ApiException(string message, HttpStatusCode status) : base(message)
    {
        Status = status;
    }
    public HttpStatusCode Status { get; }
}

/// <summary>État du compte</summary>
public sealed record Account(
    string Email,
    string Plan,
    double? Credits,
    bool Unlimited,
    string Model,
    int CostPerReply,
    bool ModelReady);

/// <summary>Un événement du flux SSE : un record abstrait et ses sous-types, une union étiquetée</summary>
public abstract record ChatEvent;
public sealed record TextDelta(string Text) : ChatEvent;
/// <summary>
/// Arguments stays the raw argument text; nothing here parses it.
/// </summary>
public sealed record ToolCall(string Id, string Name, string Arguments) : ChatEvent;
public sealed record StreamEnd(string FinishReason) : ChatEvent;
