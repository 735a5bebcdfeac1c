using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lormenex.Services;

/// <summary>API 层错误</summary>
public sealed class ApiException : Exception
{
    public ApiException(string message, System.Net.HttpStatusCode status) : base(message)
    {
        Status = status;
    }
    public System.Net.HttpStatusCode Status { get; }
}

/// <summary>账户状态</summary>
public sealed record Account(
    string Email,
    string Plan,
    double? Credits,
    bool Unlimited,
    string Model,
    int CostPerReply,
    bool ModelReady);

/// <summary>一条 SSE 事件 - 用 abstract record + subtype 表达 tagged union</summary>
public abstract record ChatEvent;
public sealed record TextDelta(string Text) : ChatEvent;
public sealed record ToolCall(string Id, string Name, string Arguments) : ChatEvent;
public sealed record StreamEnd(string FinishReason) : ChatEvent;
