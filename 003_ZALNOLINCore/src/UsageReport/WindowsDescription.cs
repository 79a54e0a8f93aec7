/*
 * Builds one readable line from Windows identity fields, choosing "Windows 11" or "Windows 10" by
 * build number and taking only the edition from the product name.
 */
namespace ZALNOLIN.Core.UsageReport;

/// <summary>
/// Normalises Windows identity fields into a user-facing string for the
/// usage report. Win11 and Win10 share <c>ProductName = "Windows 10 Pro"</c>
/// historically; build ≥ 22000 = 11, below = 10.
/// </summary>
public static class WindowsDescription
{
    public static string Format(string? productName, string? displayVersion,
                                  int build, int? revision)
    {
        // A build of zero or below gives plain "Windows" and also omits the build suffix.
        string prefix = build >= 22000 ? "Windows 11"
                      : build > 0     ? "Windows 10"
                      :                 "Windows";
        string suffix = "";
        if (!string.IsNullOrWhiteSpace(productName))
        {
            string trimmed = productName.Trim();
            // Longer prefixes are tried first so "Windows 10 Pro" yields "Pro" rather than "10
            // Pro"; a name matching none leaves no edition.
            foreach (var pre in new[] { "Windows 11", "Windows 10", "Windows" })
            {
                if (trimmed.StartsWith(pre, StringComparison.OrdinalIgnoreCase))
                {
                    suffix = trimmed[pre.Length..].Trim(); // "Pro" from "Windows 10 Pro"
                    break;
                }
            }
        }
        string result = prefix;
        if (suffix.Length > 0)
            result += " " + suffix;
        if (!string.IsNullOrWhiteSpace(displayVersion))
            result += " " + displayVersion.Trim();
        // Example: ("Windows 10 Pro", "23H2", 22631, 4317) gives "Windows 11 Pro 23H2 (build
        // 22631.4317)".
        if (build > 0)
            result += revision.HasValue
                ? $" (build {build}.{revision.Value})"
                : $" (build {build})";
        return result;
    }
}
