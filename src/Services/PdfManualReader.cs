using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace JallaRel.Services;

/// <summary>What a PDF says about itself: its title, and the Garmin manual part number and revision it names.</summary>
public record PdfManualInfo(string? Title, string? PartNumber, string? Revision);

public static class PdfManualReader
{
    /// <summary>A Garmin manual part number, e.g. 190-02291-20.</summary>
    private static readonly Regex PartNumber = new(@"(?<!\d)190-\d{5}-\d{2}(?!\d)");

    /// <summary>The revision a manual's first page names, e.g. "Rev. B".</summary>
    private static readonly Regex Revision = new(@"(?<=\bRev\.?\s*)[A-Z0-9]{1,3}\b");

    /// <summary>
    /// The part number is looked for in the file name, then the title, then the first page. A
    /// file PdfPig can't read is still judged by its name.
    /// </summary>
    public static PdfManualInfo Read(string path)
    {
        string? title = null;
        string? firstPage = null;
        try
        {
            using var pdf = PdfDocument.Open(path);
            title = string.IsNullOrWhiteSpace(pdf.Information.Title) ? null : pdf.Information.Title.Trim();
            if (pdf.NumberOfPages > 0)
                firstPage = string.Join(" ", pdf.GetPage(1).GetWords().Select(w => w.Text));
        }
        catch (Exception)
        {
        }

        var part = Find(PartNumber, Path.GetFileName(path)) ?? Find(PartNumber, title) ?? Find(PartNumber, firstPage);
        return new PdfManualInfo(title, part, Find(Revision, firstPage));
    }

    private static string? Find(Regex regex, string? text)
        => text is null ? null : regex.Match(text) is { Success: true } m ? m.Value : null;
}
