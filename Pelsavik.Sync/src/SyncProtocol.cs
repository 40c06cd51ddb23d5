using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelsavik.Sync;

/// <summary>
/// JSON wire protocol shared by the server and its clients.
/// </summary>
public static class SyncProtocol
{
    public const int DefaultPort = 5281;
    /// <summary>
    /// Sent as PushRequest.ProtocolVersion.
    /// </summary>
    public const int Version = 1;
    public const string DiscoverRequest = "PELSAVIK-DISCOVER";
    public const string DiscoverResponse = "PELSAVIK-HERE";

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Nulls are left out when
    /// writing, and enums travel by member name, so renaming an enum member changes the wire
    /// format.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
}

public record PairRequest(string Code, string DeviceName, Guid DeviceId);

public record PairResponse(Guid ServerId, string ServerName, string Token);

public record EntryValues(Guid ProjectId, Guid ActivityId, DateTime Start, DateTime? End, string Note, bool IsPause);

public record SyncOp
{
    /// <summary>
    /// A new id is made on each construction, including when incoming JSON lacks one. Copies made
    /// with "with" keep it.
    /// </summary>
    public Guid OpId { get; init; } = Guid.NewGuid();
    public SyncOpKind Kind { get; init; }
    /// <summary>Local wall time at the device that recorded the op.</summary>
    public DateTime At { get; init; }
    public DateTime AtUtc { get; init; }
    public Guid EntryId { get; init; }

    /// <summary>
    /// Names travel with every op alongside the ids they belong to.
    /// </summary>
    public Guid? ProjectId { get; init; }
    public string? ProjectName { get; init; }
    public Guid? ActivityId { get; init; }
    public string? ActivityName { get; init; }
    public string? Note { get; init; }
    public bool IsPause { get; init; }

    public EntryFields Fields { get; init; }
    public EntryValues? Original { get; init; }
    public EntryValues? Changed { get; init; }
}

public record PushRequest(int ProtocolVersion, Guid DeviceId, DateTime DeviceNowUtc, List<SyncOp> Ops);
