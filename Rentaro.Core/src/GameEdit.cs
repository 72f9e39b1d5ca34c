/*
 * Record pairing a version string with a PlayGame; both fields take part in record equality.
 */
namespace Rentaro.Core;

public record GameEdit(string Version, PlayGame Game);
