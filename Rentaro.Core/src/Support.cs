/*
 * Read-only view records for support tickets, their messages and attached images; the trailing
 * ticket fields have defaults, so callers may omit owner name, unread state and last-message data.
 */
namespace Rentaro.Core;

public sealed record SupportTicketView(Guid Id, Guid Owner, string Category, string Subject, string Status, string Metadata, long Created, long Updated, long Closed, string OwnerName = "", bool Unread = false, string LastMessage = "", long LastMessageAt = 0);
public sealed record SupportImageView(string Id, int Width, int Height, bool Animated);
public sealed record SupportMessageView(Guid Id, Guid Author, string Kind, string Body, long Created, long Sequence, Guid ClientId, SupportImageView[] Images);
