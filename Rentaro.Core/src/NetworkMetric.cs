/*
 * Holds a count and sum of recent samples, with a bounds check on both.
 */
namespace Rentaro.Core;

/// <summary>Serializable recent-window sample.</summary>
public sealed record NetworkMetric(int Count, double Sum)
{
    /// <summary>
    /// Count must lie in 0–60; a zero count forces Sum to be exactly zero.
    /// </summary>
    public bool Valid(double maximum) =>
        Count is >= 0 and <= 60 && double.IsFinite(Sum) && Sum >= 0 && Sum <= Count * maximum;
}
