/*
 * One line of the Activity list: its time, level ("info" unless set; "warn", "success" or
 * "error"), the pair it concerns, if any, and the message.
 */
namespace FileSyncApp;

public class ActivityEvent
{
    public DateTime Time { get; init; } = DateTime.Now;
    public string Level { get; init; } = "info";
    public string Pair { get; init; } = "";
    public string Message { get; init; } = "";

    /// <summary>As the Activity list and the issue report show it, e.g. "14:02:09  WARN  [Work] …".</summary>
    public override string ToString() =>
        $"{Time:HH:mm:ss}  {(Level == "info" ? "" : Level.ToUpperInvariant() + "  ")}{(Pair.Length > 0 ? "[" + Pair + "] " : "")}{Message}";
}
