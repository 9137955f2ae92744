/*
 * Holds the fixed set of allowed action ids, matched ordinally, and builds a search address from a
 * query.
 */
using System.Collections.Frozen;
namespace WindowsCompanion.Core;
public static class SafeActions {
 public static IReadOnlySet<string> Ids { get; } = new[] {
  "open-snipping-tool","open-pictures","open-documents","open-explorer","open-screenshots","open-paint","open-notepad","open-settings-text-size",
  "open-settings-sound","open-settings-volume-mixer","open-settings-microphone","open-settings-display","open-settings-notifications","open-settings-storage","open-downloads"
 }.ToFrozenSet(StringComparer.Ordinal);
}
/// <summary>
/// The query is percent-encoded, so "a&amp;b c" becomes q=a%26b%20c and cannot add extra
/// parameters.
/// </summary>
public static class WebSearch { public static Uri CreateUri(string query) { ArgumentNullException.ThrowIfNull(query); return new("https://www.google.com/search?q=" + Uri.EscapeDataString(query)); } }
