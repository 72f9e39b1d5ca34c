namespace Rentaro.Core;

public readonly record struct UpdateActivity(
    bool InTray,
    bool InCall,
    bool HasInvitation,
    bool SigningIn,
    bool DialogOpen,
    bool Exiting,
    bool VoiceStarting,
    bool ActionInFlight,
    TimeSpan QuietFor);

/// <summary>
/// The single decision of whether a verified update may replace the running process.
/// It is evaluated only on UI actions and never disturbs an active surface.
/// </summary>
public static class UpdatePolicy
{
    /// <summary>
    /// Automatic checks, which need the tray and 30 seconds of quiet.
    /// </summary>
    public static bool CanApply(UpdateActivity activity) => CanApply(activity, false);

    /// <summary>
    /// Manual requests drop only the tray and quiet-time conditions; every activity blocker still
    /// applies, so 10 s of quiet passes manually but not automatically.
    /// </summary>
    public static bool CanApply(UpdateActivity activity, bool manual) =>
        (manual || activity.InTray)
        && !activity.InCall && !activity.HasInvitation && !activity.SigningIn
        && !activity.DialogOpen && !activity.Exiting && !activity.VoiceStarting
        && !activity.ActionInFlight
        && (manual || activity.QuietFor >= TimeSpan.FromSeconds(30));
}
