/*
 * Collects the outcome of a network build, namely the created-object counts, the chosen standard,
 * warnings and fatal errors, and turns it into status text. Raw builder messages pass through a
 * filter chain. Known internal diagnostics are dropped first, the rest must look like a warning by
 * keyword, and the survivors have their leading tag and size-list tail stripped. Warnings are kept
 * trimmed and without exact duplicates, while fatal errors are only trimmed. FinalStatus and
 * ToPlainText both rank fatal errors above warnings.
 */
using System.Text;

namespace QuareRio.SELNOVEL.UI;

public sealed class BuildSummaryReport
{
    public int TotalPipesCreated { get; set; }
    public int TotalManholesCreated { get; set; }
    public int TotalProfilesCreated { get; set; }
    public Services.SpecStandard SelectedStandard { get; set; }

    /// <summary>
    /// The lists are get-only but still mutable; adding to them directly skips the trimming and
    /// duplicate checks in AddWarning and AddFatalError.
    /// </summary>
    public List<string> Warnings { get; } = new();
    public List<string> FatalErrors { get; } = new();

    public bool HasWarnings => Warnings.Count > 0;
    public bool HasFatalErrors => FatalErrors.Count > 0;

    /// <summary>
    /// Gives two lines joined by Environment.NewLine when there is a problem and one line
    /// otherwise; ToPlainText flattens it to one line.
    /// </summary>
    public string FinalStatus
    {
        get
        {
            if (HasFatalErrors)
                return "❌ Network creation completed with errors." + Environment.NewLine +
                       "Please review the Build Summary.";

            if (HasWarnings)
                return "✅ Network created successfully with warnings." + Environment.NewLine +
                       "Please review the Build Summary.";

            return "✅ Network created successfully.";
        }
    }

    /// <summary>
    /// A null sequence adds nothing. Each parse error becomes a warning with the invalid-row prefix
    /// and still goes through AddWarning's duplicate check.
    /// </summary>
    public void AddCsvWarnings(IEnumerable<string> parseErrors)
    {
        foreach (string error in parseErrors ?? Enumerable.Empty<string>())
            AddWarning("Invalid CSV row. Reason: " + error);
    }

    /// <summary>
    /// Order matters: rim verification and internal alignment messages are dropped first, even when
    /// they contain words such as "failed" that IsQaWarning would accept.
    /// </summary>
    public void AddBuilderMessages(IEnumerable<string> messages)
    {
        foreach (string raw in messages ?? Enumerable.Empty<string>())
        {
            if (IsRimVerificationMessage(raw))
                continue;

            if (IsInternalAlignmentResolutionMessage(raw))
                continue;

            if (!IsQaWarning(raw))
                continue;

            AddWarning(CleanMessageForQa(raw));
        }
    }

    private static bool IsRimVerificationMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        return message.IndexOf("rim verification failed", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsInternalAlignmentResolutionMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        return
            message.IndexOf("CONFLICT excluded disconnected pipe", StringComparison.OrdinalIgnoreCase) >= 0 ||
            message.IndexOf("CONFLICT excluded branched pipe", StringComparison.OrdinalIgnoreCase) >= 0 ||
            message.IndexOf("real pipe geometry bridge(s)", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Duplicates are checked on the trimmed text with case-sensitive equality. Messages that
    /// differ only in surrounding spaces are merged, while ones that differ in case are both kept.
    /// </summary>
    public void AddWarning(string message)
    {
        if (!string.IsNullOrWhiteSpace(message) &&
            !Warnings.Contains(message.Trim()))
        {
            Warnings.Add(message.Trim());
        }
    }

    public void AddFatalError(string message)
    {
        if (!string.IsNullOrWhiteSpace(message))
            FatalErrors.Add(message.Trim());
    }

    public string ToPlainText()
    {
        var sb = new StringBuilder();

        sb.AppendLine("LANBETRO-GPN - QUALITY ASSURANCE / BUILD SUMMARY");
        sb.AppendLine();
        // SUCCESS is written regardless of errors; the final status line at the end carries the
        // real outcome.
        sb.AppendLine("SUCCESS");
        sb.AppendLine($"Total Pipes Created: {TotalPipesCreated}");
        sb.AppendLine($"Total Manholes Created: {TotalManholesCreated}");
        sb.AppendLine($"Total Profiles Created: {TotalProfilesCreated}");
        sb.AppendLine($"Selected Standard: {SelectedStandard}");
        sb.AppendLine();

        sb.AppendLine("WARNINGS");
        if (!HasWarnings)
            sb.AppendLine("None.");

        for (int i = 0; i < Warnings.Count; i++)
            sb.AppendLine($"{i + 1}. {Warnings[i]}");

        if (HasFatalErrors)
        {
            sb.AppendLine();
            sb.AppendLine("ERRORS");
            for (int i = 0; i < FatalErrors.Count; i++)
                sb.AppendLine($"{i + 1}. {FatalErrors[i]}");
        }

        sb.AppendLine();
        // Turns the two-line status into one line. This only matches when Environment.NewLine is
        // "\r\n", as on Windows.
        sb.AppendLine(FinalStatus.Replace("\r\n", " "));

        return sb.ToString();
    }

    /// <summary>
    /// The keyword test runs on the trimmed text. The mid-text words carry a leading space, so they
    /// must follow another word: "Pipe P1 failed to connect" matches, but a message starting with
    /// "Failed" does not.
    /// </summary>
    private static bool IsQaWarning(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        string text = message.Trim();

        return text.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) ||
               text.StartsWith("WARNING", StringComparison.OrdinalIgnoreCase) ||
               text.StartsWith("SKIP", StringComparison.OrdinalIgnoreCase) ||
               text.IndexOf(": WARNING", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf(" warning -", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf(" skipped", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf(" returned null", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf(" failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
               text.IndexOf(" missing", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Only the first matching tag is removed, and only together with its colon and space, so
    /// "WARNING: SKIP: x" becomes "SKIP: x".
    /// </summary>
    private static string CleanMessageForQa(string message)
    {
        string text = message.Trim();

        string[] removePrefixes =
        {
            "ERROR: ",
            "WARNING: ",
            "SKIP: "
        };

        foreach (string prefix in removePrefixes)
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(prefix.Length);
                break;
            }
        }

        // Remove noisy internal diagnostics from builder messages.
        if (text.StartsWith("no Pipe size matching", StringComparison.OrdinalIgnoreCase))
        {
            // Cuts everything from " Sizes seen:" onward, so "no Pipe size matching 300 mm. Sizes
            // seen: ..." becomes "no Pipe size matching 300 mm.".
            int sizesSeen = text.IndexOf(" Sizes seen:", StringComparison.OrdinalIgnoreCase);
            if (sizesSeen >= 0)
                text = text.Substring(0, sizesSeen).TrimEnd();
        }

        return text;
    }
}
