/*
 * Immutable record that carries an identifier, a secret and a code together.
 */
namespace Rentaro.Core;

public record SteamLinkCommit(string Id, string Secret, string Code);
