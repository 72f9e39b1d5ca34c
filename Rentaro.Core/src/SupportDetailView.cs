/*
 * Bundles one support ticket with its messages; HasEarlier defaults to false.
 */
namespace Rentaro.Core;

public sealed record SupportDetailView(SupportTicketView Ticket, SupportMessageView[] Messages, bool HasEarlier = false);
