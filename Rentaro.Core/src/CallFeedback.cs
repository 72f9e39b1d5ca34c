namespace Rentaro.Core;

/// <summary>Client-submitted feedback for one call. Every field is optional.</summary>
public sealed record FeedbackSubmission(
    int? QualityStars = null,
    TeammateVote[]? Teammates = null,
    bool Dismiss = false);

/// <summary>Aggregated teammate rating.</summary>
public sealed record TeammateRating(double? Average, int Count, bool Visible);
