/*
 * Record holding only a version string, compared by value like any record.
 */
namespace Rentaro.Core;

public record GameDelete(string Version);
