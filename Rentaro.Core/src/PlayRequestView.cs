/*
 * Immutable positional record carrying one play request's fields, compared by value; Applicant
 * defaults to null when omitted.
 */
using System;

namespace Rentaro.Core;

public record PlayRequestView(
    Guid Id,
    long Version,
    Guid SessionId,
    Guid Sender,
    Guid Recipient,
    string Kind,
    string Status,
    long Expires,
    string Name,
    PlayPreferences Preferences,
    PlayPreferences? Applicant = null);
