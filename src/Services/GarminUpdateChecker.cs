/*
 * Decides whether a tracked document's local revision still matches the one Garmin's catalog
 * lists. CheckAsync takes the device part number from the Source URL's query, fetches that
 * device's manuals from the catalog, picks the one with the document's part number and compares
 * revisions once any leading "Rev." is stripped. Catalog failures other than cancellation come
 * back as Error results rather than exceptions.
 */
using System.Text.RegularExpressions;
using System.Web;
using JallaRel.Models;

namespace JallaRel.Services;

/// <summary>
/// Checks a document against the manuals Garmin lists for its device. The device comes from the
/// ?partNumber= of the document's Source URL, the manual from its GarminPartNumber.
/// </summary>
public class GarminUpdateChecker : IUpdateChecker
{
    /// <summary>
    /// Anchored at the start, so only a leading "rev", "Rev." or "REV " is removed and a "rev"
    /// later in the text stays.
    /// </summary>
    private static readonly Regex RevPrefix = new(@"^\s*rev\.?\s*", RegexOptions.IgnoreCase);
    private readonly GarminCatalog _catalog;

    public GarminUpdateChecker(GarminCatalog catalog)
    {
        _catalog = catalog;
    }

    public async Task<CheckResult> CheckAsync(TrackedDocument document, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // Checked before any network call; a document with no local path never counts as missing.
        if (IsFileMissing(document)) return new CheckResult { Status = DocumentStatus.FileMissing };

        var device = DevicePartNumber(document.SourceUrl);
        if (device is null)
            return Error("The Source URL has no ?partNumber=, so the device isn't known.");

        List<GarminManual>? manuals;
        try
        {
            // The when filter lets an exception thrown after cancellation propagate instead of
            // becoming an Error.
            manuals = await _catalog.GetDeviceManualsAsync(device, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return Error("Couldn't reach Garmin: " + ex.Message);
        }

        if (manuals is null) return Error($"Garmin doesn't know the device {device}.");
        // The document's part number is trimmed and compared case-insensitively.
        var manual = manuals.FirstOrDefault(m =>
            string.Equals(m.PartNumber, document.GarminPartNumber?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (manual is null)
            return Error($"Garmin doesn't list manual {document.GarminPartNumber} for the device {device}.");

        // Example: Garmin's "Rev. B" and a local "rev b" both reduce to "B", giving UpToDate; a
        // null local version reduces to "" and differs from any non-empty revision.
        return new CheckResult
        {
            Status = string.Equals(Revision(manual.Revision), Revision(document.LocalVersion), StringComparison.OrdinalIgnoreCase)
                ? DocumentStatus.UpToDate
                : DocumentStatus.UpdateAvailable,
            LatestVersion = manual.Revision,
            LatestDownloadUrl = manual.Url is null ? null : new Uri(_catalog.BaseUrl, manual.Url).ToString(),
        };
    }

    internal static bool IsFileMissing(TrackedDocument document)
        => !string.IsNullOrEmpty(document.LocalFilePath) && !File.Exists(document.LocalFilePath);

    private static string? DevicePartNumber(string? sourceUrl)
    {
        if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri)) return null;
        // ParseQueryString decodes the value, so "?partNumber=%20010-01234-00" yields "
        // 010-01234-00", which is then trimmed.
        var value = HttpUtility.ParseQueryString(uri.Query)["partNumber"];
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>"Rev. B", "rev b" and "B" are the same revision.</summary>
    private static string Revision(string? value) => RevPrefix.Replace(value ?? string.Empty, string.Empty).Trim();

    private static CheckResult Error(string message) => new() { Status = DocumentStatus.Error, ErrorMessage = message };
}
