/*
 * Defines the records that carry backend traffic and the checks applied to them. A BackendFrame
 * pairs a kind and session with optional request, response, event or topic parts. BackendEvents
 * validates topic lists, single topics, events and their payloads, throwing on the first broken
 * rule.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace MitaFen.ExtensionContracts;

public sealed record BackendEvent(Guid SessionId, long Sequence, string Topic, JsonElement Data, string? Key = null);
public sealed record BackendFrame(string Kind, Guid SessionId) {
    /// <summary>
    /// Null parts are left out when the frame is written as JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BackendRequest? Request { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BackendResponse? Response { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BackendEvent? Event { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Topics { get; init; }
}
public static class BackendEvents {
    public const int MaximumEventBytes = 16 * 1024;
    /// <summary>
    /// Null, empty, oversized or duplicate lists are rejected before each topic is checked;
    /// duplicates are compared ordinally, so "a" and "A" count as distinct.
    /// </summary>
    public static void ValidateTopics(string[] topics,int maximum=32){ if(topics is null||topics.Length<1||topics.Length>maximum||topics.Distinct(StringComparer.Ordinal).Count()!=topics.Length)throw new ArgumentException("backend_invalid_topics"); foreach(var topic in topics)ValidateTopic(topic);}
    /// <summary>
    /// A topic must be 1 to 64 characters, each an ASCII letter, a digit, a dot, a hyphen or an
    /// underscore.
    /// </summary>
    public static void ValidateTopic(string topic){if(string.IsNullOrEmpty(topic)||topic.Length>64||topic.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='.'&&c!='-'&&c!='_'))throw new ArgumentException("backend_invalid_topic");}
    /// <summary>
    /// The topic is checked first, so a bad topic throws ArgumentException rather than
    /// InvalidDataException.
    /// </summary>
    public static void ValidateEvent(BackendEvent value){ValidateTopic(value.Topic);if(value.SessionId==Guid.Empty||value.Sequence<=0)throw new InvalidDataException("backend_invalid_event");ValidatePayload(value.Data,value.Key);}
    /// <summary>
    /// Size is the UTF-8 byte count of the raw JSON text, capped at 16384. A key, when present,
    /// must be non-blank, at most 128 characters and free of NUL.
    /// </summary>
    internal static void ValidatePayload(JsonElement data,string? key){if(data.ValueKind==JsonValueKind.Undefined||Encoding.UTF8.GetByteCount(data.GetRawText())>MaximumEventBytes||key is not null&&(string.IsNullOrWhiteSpace(key)||key.Length>128||key.Contains('\0')))throw new InvalidDataException("backend_invalid_event");}
}
