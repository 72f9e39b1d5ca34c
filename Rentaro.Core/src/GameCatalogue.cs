namespace Rentaro.Core;

/// <summary>
/// A catalogue of supported games for playable Rentaro.
/// </summary>
public record GameCatalogue(string Version, PlayGame[] Games);
