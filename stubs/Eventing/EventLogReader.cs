// Stand-in for System.Diagnostics.Eventing.Reader (Windows event log), which Mono's System.Core lacks:
// the types EventLogAnalyzer and FullDiagnosticRunner.MeasureBootTime use. There is no Windows event
// log here, so every query reads no events. Compiled only off Windows (see DiagPC.csproj).
namespace System.Diagnostics.Eventing.Reader;

public enum PathType { LogName = 1, FilePath = 2 }

public class EventLogException : Exception
{
    public EventLogException(string message) : base(message) { }
}

public class EventLogQuery(string path, PathType pathType, string query)
{
    public string Path { get; } = path;
    public PathType PathType { get; } = pathType;
    public string Query { get; } = query;
    public bool ReverseDirection { get; set; }
}

public abstract class EventRecord : IDisposable
{
    public abstract int Id { get; }
    public abstract string? ProviderName { get; }
    public abstract DateTime? TimeCreated { get; }
    public abstract string ToXml();
    public void Dispose() { }
}

public class EventLogReader(EventLogQuery query) : IDisposable
{
    public EventLogQuery Query { get; } = query;
    public EventRecord? ReadEvent() => null;
    public void Dispose() { }
}
