using System;
using System.Text.Json.Serialization;

namespace Remocon.Core;

/// <summary>
/// Message sent from client to server.
/// クライアントからパソコンへ。Token は一度も送らない
/// </summary>
public sealed record ClientMessage(
    RemoconCommand Command,
    LockSchedule? Schedule = null,
    long? Timer = null,
    string? ClientID = null,
    string? ClientName = null,
    string? Code = null,
    int Version = RemoconProtocol.Version,
    string? Proof = null,
    int? Seq = null,
    string? Challenge = null,
    string? ClientKey = null,
    string? Sealed = null);
