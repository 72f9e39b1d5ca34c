/*
 * Accepts 17 plain digits whose universe, type and instance bit fields each equal 1, with nonzero
 * low 32 bits.
 */
using System.Globalization;

namespace Rentaro.Core;

public static class SteamIdentity
{
    public static bool IsValid(string value) => value is { Length: 17 } && ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id >> 56 == 1 && (id >> 52 & 0xf) == 1 && (id >> 32 & 0xfffff) == 1 && unchecked((uint)id) != 0;
}
