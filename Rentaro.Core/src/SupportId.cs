/*
 * Wraps a single Guid in a record with value-based equality.
 */
namespace Rentaro.Core;

public sealed record SupportId(Guid Id);
