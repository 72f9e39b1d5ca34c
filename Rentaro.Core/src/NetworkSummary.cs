/*
 * Sealed record grouping four required network metrics and an optional poor-or-lost metric, with a
 * validity check.
 */
namespace Rentaro.Core;

public sealed record NetworkSummary(
    NetworkMetric Rtt,
    NetworkMetric Jitter,
    NetworkMetric ReceiveLoss,
    NetworkMetric SendLoss,
    NetworkMetric? PoorOrLost = null)
{
    public bool Valid()
    {
        // A null required metric makes its `== true` test false, which stops evaluation before
        // `.Count` is read. A missing PoorOrLost passes through `!= false`. The counts must sum
        // above zero, so four empty metrics fail.
        return Rtt?.Valid(60000) == true &&
               Jitter?.Valid(60000) == true &&
               ReceiveLoss?.Valid(100) == true &&
               SendLoss?.Valid(100) == true &&
               PoorOrLost?.Valid(100) != false &&
               Rtt.Count + Jitter.Count + ReceiveLoss.Count + SendLoss.Count + (PoorOrLost?.Count ?? 0) > 0;
    }
}
