/*
 * Immutable record snapshotting one play session; its last three parameters default to null when
 * omitted.
 */
using System;

namespace Rentaro.Core;

/// <summary>
/// Record value equality compares the Members and Languages arrays by reference, not by their
/// contents.
/// </summary>
public record PlaySessionView(
    Guid Id,
    long Version,
    Guid? Leader,
    PlayPreferences Preferences,
    int Capacity,
    int Confirmed,
    int Reserved,
    bool Recruiting,
    long PublishedUntil,
    PlayMember[] Members,
    string Reason,
    string? PrivateCode = null,
    long? ReserveUntil = null,
    string?[]? Languages = null);
