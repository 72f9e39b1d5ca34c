/*
 * Record naming an executable; the window title, prefix and label default to null, and ModeUnknown
 * to false.
 */
namespace Rentaro.Core;

public record GameExecutable(string Name, string WindowTitle = null!, string WindowTitlePrefix = null!, bool ModeUnknown = false, string Label = null!);
