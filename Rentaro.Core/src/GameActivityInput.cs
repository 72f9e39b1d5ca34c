/*
 * Immutable record pairing a client Guid with a game id; ModeUnknown defaults to false.
 */
namespace Rentaro.Core;

public record GameActivityInput(System.Guid ClientId, string GameId, bool ModeUnknown = false);
