/*
 * Defines immutable data records for typing, reads, media, feedback and errors, plus static rules
 * for cleaning and checking usernames.
 */
using System;
using System.Linq;

namespace Rentaro.Core
{
    public record TypingPerson(Guid Id, string Username, DateTimeOffset Until);
    public record TypingView(long Version, TypingPerson[] People);
    public record ReadInput(long Through);
    public record MediaGrant(Guid Id, string Key, string Host, int Port);
    public record ApiError(string Error);

    public static class IdentityRules
    {
        /// <summary>
        /// Null becomes empty text; for example " Bob_1 " yields "bob_1".
        /// </summary>
        public static string Normalize(string? value) => (value ?? "").Trim().ToLowerInvariant();
        /// <summary>
        /// Expects normalized input: uppercase letters fail, so "Bob" is rejected while "bob"
        /// passes, and length must fall between 3 and 24.
        /// </summary>
        public static bool ValidUsername(string value) => value.Length is >= 3 and <= 24 && value.All(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '_');
    }

    public record LiveKitGrant(string Url, string Token);

    public sealed record FeedbackTeammate(Guid UserId, string Username, string? AvatarUrl = null);
    public sealed record CallFeedbackPrompt(Guid CallId, long EndedAt, int DurationSeconds, bool IsPlay, FeedbackTeammate[] Teammates);
    public sealed record TeammateVote(Guid UserId, int Stars);
}
