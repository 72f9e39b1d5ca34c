/*
 * Immutable records that shape an admin feedback report: FeedbackAdminSummary nests two
 * FeedbackRatingSummary blocks, a per-day trend array and an array of recent entries.
 */
namespace Rentaro.Core;

/// <summary>One summary block: a count plus its average (null if empty).</summary>
public sealed record FeedbackRatingSummary(
    int Count,
    double? Average,
    int[] Stars);

public sealed record FeedbackDaySummary(
    string Day,
    int QualityCount,
    double? QualityAverage,
    int TeammateCount,
    double? TeammateAverage);

public sealed record FeedbackRecent(
    Guid CallId,
    long At,
    bool IsPlay,
    int? QualityStars,
    int TeammateVotes,
    int SharedSeconds);

/// <summary>
/// Days is a plain int, separate from the DaysTrend array; the record does not tie that array's
/// length to it.
/// </summary>
public sealed record FeedbackAdminSummary(
    int Days,
    FeedbackRatingSummary Quality,
    FeedbackRatingSummary Teammates,
    FeedbackDaySummary[] DaysTrend,
    FeedbackRecent[] Recent);
