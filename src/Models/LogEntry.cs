using Avalonia.Data.Converters;

namespace JallaRel.Models;

public enum LogEntryType
{
    DocumentAdded,
    DocumentRemoved,
    UpdateAvailable,
    UpToDate,
    CheckFailed,
    DownloadCompleted,
}

/// <summary>One line of the history log.</summary>
public class LogEntry
{
    public LogEntryType Type { get; set; }
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.Now;
    public string? DocumentName { get; set; }
    public string? Message { get; set; }
    public string? DownloadUrl { get; set; }
}

/// <summary>Picks the history row's icon from its entry type.</summary>
public static class LogEntryTypeConverters
{
    public static readonly IValueConverter IsUpdateAvailable = Is(LogEntryType.UpdateAvailable);
    public static readonly IValueConverter IsUpToDate = Is(LogEntryType.UpToDate);
    public static readonly IValueConverter IsCheckFailed = Is(LogEntryType.CheckFailed);
    public static readonly IValueConverter IsDownloadCompleted = Is(LogEntryType.DownloadCompleted);
    public static readonly IValueConverter IsDocumentAdded = Is(LogEntryType.DocumentAdded);
    public static readonly IValueConverter IsDocumentRemoved = Is(LogEntryType.DocumentRemoved);

    private static IValueConverter Is(LogEntryType type)
        => new FuncValueConverter<LogEntryType, bool>(t => t == type);
}
