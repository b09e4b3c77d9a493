using System.IO;

namespace MemClean.App;

/// <summary>
/// Parses process command-line switches for the MemClean host (documented per-mode in the class members).
/// </summary>
public sealed class ParsedCliOptions
{
    /// <summary>
    /// Gets or sets the persistence root directory (defaults to <c>%LOCALAPPDATA%\MemClean</c>, overridable by <c>--data</c>).
    /// </summary>
    public string DataDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MemClean");

    /// <summary>Gets or sets a value indicating whether <c>--probe</c> was set.</summary>
    public bool IsProbe { get; set; }

    /// <summary>Gets or sets the process identifier from <c>--trim-pid</c>.</summary>
    public int? TrimPid { get; set; }

    /// <summary>Gets or sets a value indicating whether <c>--clean-working-sets</c> was set.</summary>
    public bool CleanWorkingSetsOnce { get; set; }

    /// <summary>Gets or sets the path from <c>--export-json</c>.</summary>
    public string? ExportJsonPath { get; set; }

    /// <summary>Gets or sets the path from <c>--export-csv</c>.</summary>
    public string? ExportCsvPath { get; set; }

    /// <summary>Gets or sets the output directory from <c>--capture-ui</c> for PNG capture runs.</summary>
    public string? CaptureUiDirectory { get; set; }

    /// <summary>Gets or sets a value indicating whether <c>--capture-ui-v02</c> requested v02 screenshots.</summary>
    public bool CaptureV02Mode { get; set; }

    /// <summary>Gets or sets a value indicating whether <c>--capture-ui-v03</c> requested v03 screenshots.</summary>
    public bool CaptureV03Mode { get; set; }

    /// <summary>Gets or sets a value indicating whether <c>--capture-ui-v04</c> requested v04 screenshots.</summary>
    public bool CaptureV04Mode { get; set; }

    /// <summary>Gets or sets a value indicating whether <c>--capture-ui-v05</c> requested v05 screenshots.</summary>
    public bool CaptureV05Mode { get; set; }

    /// <summary>Gets or sets a value indicating whether <c>--capture-ui-v06</c> requested v06 screenshots.</summary>
    public bool CaptureV06Mode { get; set; }

    /// <summary>Gets or sets the root directory from <c>--bundle-preview-root</c>.</summary>
    public string? BundlePreviewRoot { get; set; }

    /// <summary>Gets or sets the bundle name from <c>--active-bundle</c> used with <c>--bundle-preview-root</c>.</summary>
    public string? ActiveBundleName { get; set; }

    /// <summary>Gets or sets the path from <c>--android-sample</c>.</summary>
    public string? AndroidSamplePath { get; set; }

    /// <summary>Gets or sets the path from <c>--ios-sample</c>.</summary>
    public string? IosSamplePath { get; set; }

    /// <summary>Gets or sets a value indicating whether <c>--minimized</c> was set.</summary>
    public bool StartMinimized { get; set; }

    /// <summary>Gets or sets a value indicating whether <c>--ui-worker</c> was set.</summary>
    public bool IsUiWorker { get; set; }

    /// <summary>Gets or sets the host process identifier from <c>--host-pid</c>.</summary>
    public int? HostPid { get; set; }

    /// <summary>
    /// Parses the given argument vector; every element is examined as a possible switch.
    /// </summary>
    /// <param name="args">Argument vector.</param>
    /// <returns>Defaulted options plus any explicit overrides.</returns>
    public static ParsedCliOptions Parse(string[] args)
    {
        ParsedCliOptions options = new ParsedCliOptions();
        // Unknown tokens are ignored without error. When a switch repeats, the last occurrence
        // wins. Switch names match case-insensitively, so "--PROBE" counts as --probe.
        for (int tokenIndex = 0; tokenIndex < args.Length; tokenIndex++)
        {
            string argument = args[tokenIndex];
            // A value switch given as the last token has no value to read. It then fails every
            // branch and is silently ignored, leaving the default. The next token is taken as the
            // value even if it starts with "--", so "--data --probe" sets the data folder to a
            // path named "--probe" and probe mode stays off.
            if (string.Equals(argument, "--data", StringComparison.OrdinalIgnoreCase)
                && tokenIndex + 1 < args.Length)
            {
                // Relative values resolve against the current directory at parse time, not at use,
                // so a later directory change does not move these paths. GetFullPath throws on an
                // empty string, so an empty value aborts parsing rather than being skipped.
                options.DataDirectory = Path.GetFullPath(args[++tokenIndex]);
            }
            else if (string.Equals(argument, "--probe", StringComparison.OrdinalIgnoreCase))
            {
                options.IsProbe = true;
            }
            else if (string.Equals(argument, "--trim-pid", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length
                     && int.TryParse(args[++tokenIndex], out int trimPid))
            {
                options.TrimPid = trimPid;
            }
            else if (string.Equals(argument, "--clean-working-sets", StringComparison.OrdinalIgnoreCase))
            {
                options.CleanWorkingSetsOnce = true;
            }
            else if (string.Equals(argument, "--export-json", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                options.ExportJsonPath = Path.GetFullPath(args[++tokenIndex]);
            }
            else if (string.Equals(argument, "--export-csv", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                options.ExportCsvPath = Path.GetFullPath(args[++tokenIndex]);
            }
            else if (string.Equals(argument, "--capture-ui", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                // Plain --capture-ui sets only the folder and sets no version flag, nor clears one
                // set earlier.
                options.CaptureUiDirectory = Path.GetFullPath(args[++tokenIndex]);
            }
            else if (string.Equals(argument, "--capture-ui-v02", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                // Every capture variant writes the same CaptureUiDirectory, so the last capture
                // switch decides the folder. The mode flags accumulate, though: "--capture-ui-v02
                // a --capture-ui-v03 b" leaves both v02 and v03 set, with the directory at b.
                options.CaptureUiDirectory = Path.GetFullPath(args[++tokenIndex]);
                options.CaptureV02Mode = true;
            }
            else if (string.Equals(argument, "--capture-ui-v03", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                options.CaptureUiDirectory = Path.GetFullPath(args[++tokenIndex]);
                options.CaptureV03Mode = true;
            }
            else if (string.Equals(argument, "--capture-ui-v04", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                options.CaptureUiDirectory = Path.GetFullPath(args[++tokenIndex]);
                options.CaptureV04Mode = true;
            }
            else if (string.Equals(argument, "--capture-ui-v05", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                options.CaptureUiDirectory = Path.GetFullPath(args[++tokenIndex]);
                options.CaptureV05Mode = true;
            }
            else if (string.Equals(argument, "--capture-ui-v06", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                options.CaptureUiDirectory = Path.GetFullPath(args[++tokenIndex]);
                options.CaptureV06Mode = true;
            }
            else if (string.Equals(argument, "--bundle-preview-root", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                options.BundlePreviewRoot = Path.GetFullPath(args[++tokenIndex]);
            }
            else if (string.Equals(argument, "--active-bundle", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                // This is kept as given, not resolved to a full path, because it names a bundle
                // under BundlePreviewRoot. The two switches are stored independently, so either
                // may be present without the other.
                options.ActiveBundleName = args[++tokenIndex];
            }
            else if (string.Equals(argument, "--android-sample", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                options.AndroidSamplePath = Path.GetFullPath(args[++tokenIndex]);
            }
            else if (string.Equals(argument, "--ios-sample", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length)
            {
                options.IosSamplePath = Path.GetFullPath(args[++tokenIndex]);
            }
            else if (string.Equals(argument, "--minimized", StringComparison.OrdinalIgnoreCase))
            {
                options.StartMinimized = true;
            }
            else if (string.Equals(argument, "--ui-worker", StringComparison.OrdinalIgnoreCase))
            {
                options.IsUiWorker = true;
            }
            else if (string.Equals(argument, "--host-pid", StringComparison.OrdinalIgnoreCase)
                     && tokenIndex + 1 < args.Length
                     && int.TryParse(args[++tokenIndex], out int hostPid))
            {
                options.HostPid = hostPid;
            }
        }

        // Fields not named on the command line keep their defaults. DataDirectory falls back to
        // the MemClean folder under local application data, and the others stay null or false.
        return options;
    }
}
