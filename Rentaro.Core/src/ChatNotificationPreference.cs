using System;

namespace Rentaro.Core;

/// <summary>
/// Локальные настройки уведомлений конкретного чата.
/// </summary>
public record ChatNotificationPreference(
    Guid ChatId,
    bool Popup = true,
    bool Sound = true,
    bool HideText = false,
    bool Muted = false,
    // Unix-секунды; 0 — бессрочно.
    long MutedUntil = 0)
{
    /// <summary>Действует ли заглушение на заданный момент.</summary>
    public bool IsMuted(DateTimeOffset now) => Muted && (MutedUntil == 0 || MutedUntil > now.ToUnixTimeSeconds());
}
