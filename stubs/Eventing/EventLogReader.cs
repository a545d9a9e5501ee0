// Stand-in for System.Diagnostics.Eventing.Reader (Windows event log), which Mono's System.Core lacks:
// the types EventLogAnalyzer and FullDiagnosticRunner.MeasureBootTime use. There is no Windows event
// log here: a log reads the <Event> elements (Windows' event XML) kept in ~/.winstate/eventlog/<log>.xml,
// none when that file is absent. Of the XPath query only the provider names are honoured. Compiled
// only off Windows (see DiagPC.csproj).
using System.Text.RegularExpressions;
using System.Xml.Linq;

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

public class EventRecord : IDisposable
{
    readonly XElement _event;
    internal EventRecord(XElement e) => _event = e;
    XElement? Sys(string name) => _event.Elements().FirstOrDefault(e => e.Name.LocalName == "System")?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    public int Id => int.TryParse(Sys("EventID")?.Value, out var id) ? id : 0;
    public string? ProviderName => Sys("Provider")?.Attribute("Name")?.Value;
    public DateTime? TimeCreated => DateTime.TryParse(Sys("TimeCreated")?.Attribute("SystemTime")?.Value, null,
        Globalization.DateTimeStyles.AdjustToUniversal | Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t.ToLocalTime() : null;
    public string ToXml() => _event.ToString(SaveOptions.DisableFormatting);
    public void Dispose() { }
}

public class EventLogReader : IDisposable
{
    readonly Queue<EventRecord> _events = new();

    public EventLogReader(EventLogQuery query)
    {
        var file = IO.Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".winstate", "eventlog", query.Path + ".xml");
        if (!IO.File.Exists(file)) return;
        var providers = Regex.Matches(query.Query, @"@Name='([^']+)'").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
        var events = XElement.Parse("<Events>" + IO.File.ReadAllText(file) + "</Events>").Elements()
            .Select(e => new EventRecord(e))
            .Where(r => providers.Count == 0 || providers.Contains(r.ProviderName ?? ""))
            .OrderBy(r => r.TimeCreated);
        foreach (var r in query.ReverseDirection ? events.Reverse() : events) _events.Enqueue(r);
    }

    public EventRecord? ReadEvent() => _events.Count > 0 ? _events.Dequeue() : null;
    public void Dispose() { }
}
