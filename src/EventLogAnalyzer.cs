/*
 * Queries the Windows System event log for a fixed set of providers and event IDs within a recent
 * day window, and turns each match into a finding with Portuguese category and summary text. Scan
 * builds an XPath filter, reads matching records newest-first, and hands each to Map. Map chooses
 * text by provider and ID, using the Data values that ExtractDataValues pulls from the record's
 * XML. HasRecentDisplayTdr is a separate static check of the single newest Display 4101 event. The
 * only state is the day window set in the constructor.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace DiagPC;

/// <summary>Lê o Visualizador de Eventos (System) e traduz os eventos que indicam instabilidade de hardware/driver.</summary>
public class EventLogAnalyzer
{
    /// <summary>
    /// Length of the Scan window in days. It is not validated: 0 puts the cutoff at the current
    /// moment, and a negative value moves it into the future, so the time filter matches nothing.
    /// </summary>
    private readonly int _daysBack;
    public EventLogAnalyzer(int daysBack = 90) => _daysBack = daysBack;

    public List<EventFinding> Scan()
    {
        var findings = new List<EventFinding>();
        var since = DateTime.Now.AddDays(-_daysBack);

        // Consulta XPath filtrando por Provider + EventID diretamente no query (eficiente).
        var xpath = $@"
<QueryList>
  <Query Id=""0"" Path=""System"">
    <Select Path=""System"">*[
      System[TimeCreated[@SystemTime &gt;= '{since:yyyy-MM-ddTHH:mm:ss}'] and (
        (Provider[@Name='BugCheck'] and EventID=1001) or
        (Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41) or
        (Provider[@Name='EventLog'] and EventID=6008) or
        (Provider[@Name='Microsoft-Windows-WHEA-Logger']) or
        (Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153)) or
        (Provider[@Name='volmgr'] and (EventID=45 or EventID=49 or EventID=161 or EventID=162)) or
        (Provider[@Name='storahci' or @Name='stornvme' or @Name='iaStorAC' or @Name='iaStorAVC'] and (EventID=129 or EventID=11)) or
        (Provider[@Name='Ntfs'] and (EventID=55 or EventID=98 or EventID=140)) or
        (Provider[@Name='Microsoft-Windows-DistributedCOM'] and EventID=10016)
      )]]</Select>
  </Query>
</QueryList>";

        try
        {
            // ReverseDirection yields newest records first. Together with the guard, this means
            // any records left unread are the oldest ones.
            using var log = new EventLogReader(new EventLogQuery("System", PathType.LogName, xpath) { ReverseDirection = true });
            EventRecord? rec;
            int guard = 0;
            // Newest first; the guard stops the loop after 5000 records, so a very large log cannot
            // make the scan unbounded and only the oldest records are left out.
            while ((rec = log.ReadEvent()) != null && guard++ < 5000)
            {
                // Each record is disposed once it has been mapped, whether or not it produced a
                // finding.
                using (rec)
                {
                    var f = Map(rec);
                    if (f != null) findings.Add(f);
                }
            }
        }
        catch (EventLogException) { /* log pode estar ausente/sem permissão */ }

        // The results are sorted by the mapped Timestamp. A record without TimeCreated gets
        // DateTime.MinValue in Map, so it ends up last.
        return findings.OrderByDescending(f => f.Timestamp).ToList();
    }

    private static EventFinding? Map(EventRecord rec)
    {
        // A null provider becomes "", which reaches the default case, so the record is dropped.
        var provider = rec.ProviderName ?? "";
        // Indexes into data count only non-blank Data values, because ExtractDataValues skips
        // blank ones. data[0] is therefore the first non-blank value, not necessarily the first
        // element.
        var data = ExtractDataValues(rec.ToXml());
        var finding = new EventFinding
        {
            Timestamp = rec.TimeCreated ?? DateTime.MinValue,
            EventId = rec.Id,
            Provider = provider
        };

        switch (provider)
        {
            case "BugCheck":
                finding.Category = "Tela Azul (BSOD)";
                // data[0] is the hex code, with or without 0x, optionally followed by its parameters
                // in parentheses, as Windows writes it: "0x0000009f (0x0000000000000003, ...)".
                // "0000007e" gives 0x7E, shown as "0x0000007E (SYSTEM_THREAD_EXCEPTION_NOT_HANDLED)".
                // Anything else falls back to the generic summary.
                var bc = data.Count >= 1 ? Regex.Match(data[0], @"^(?:0x)?([0-9a-fA-F]+)\s*(?:\((.*)\))?") : Match.Empty;
                // A hex value too large for 32 bits fails TryParse and gets the generic BugCheck
                // summary instead.
                if (bc.Success && uint.TryParse(bc.Groups[1].Value, NumberStyles.HexNumber, null, out uint code))
                {
                    finding.BugCheckCode = code;
                    finding.Summary = $"Tela azul com código 0x{code:X8} ({BugCheckNames.Get(code)})";
                    // The parameters are those in parentheses, else the next four values (at least
                    // five values are then required).
                    if (bc.Groups[2].Success)
                        finding.Detail = "Parâmetros: " + bc.Groups[2].Value;
                    else if (data.Count >= 5)
                        finding.Detail = "Parâmetros: " + string.Join(", ", data.Skip(1).Take(4));
                }
                else
                    finding.Summary = "Tela azul registrada (BugCheck)";
                break;

            case "Microsoft-Windows-Kernel-Power":
                finding.Category = "Desligamento inesperado";
                // EventID 41: param1 = BugcheckCode (0 = sem bugcheck => queda de energia/reset físico)
                bool withBugcheck = data.Count > 0 && data[0] != "0" && data[0] != "0x0";
                // A missing value counts as no bug check, which gives the abrupt-shutdown text and
                // leaves Detail null.
                finding.Summary = withBugcheck
                    ? "O sistema desligou após uma tela azul"
                    : "Desligamento abrupto (queda de energia, reset ou travamento)";
                // The raw first value is shown even when it is "0", so a plain power loss still
                // reports "BugcheckCode reportado: 0".
                finding.Detail = data.Count > 0 ? "BugcheckCode reportado: " + data[0] : null;
                break;

            case "EventLog":
                finding.Category = "Desligamento inesperado";
                finding.Summary = "Desligamento inesperado anterior";
                break;

            case "Microsoft-Windows-WHEA-Logger":
                // The query admits every WHEA-Logger event ID. Any ID other than the eight listed
                // gets the generic WHEA text.
                finding.Category = "Erro de hardware (WHEA)";
                finding.Summary = rec.Id switch
                {
                    1 or 4 => "Erro de hardware corrigido pela CPU/plataforma",
                    17 or 19 or 47 => "Erro de hardware corrigido (repetições indicam componente instável)",
                    18 or 20 or 46 => "Erro de hardware fatal detectado (CPU/placa-mãe/alimentação)",
                    _ => "Evento WHEA — possível problema de hardware"
                };
                // Detail holds at most the first three Data values.
                finding.Detail = FirstData(data);
                break;

            case "disk":
                finding.Category = "Erro de disco";
                finding.Summary = rec.Id switch
                {
                    7  => "Bloco defeituoso no disco",
                    11 => "Erro de leitura/escrita no controlador de disco",
                    51 => "Erro de paginação no disco",
                    153 => "Operação de disco repetida (latência/timeout)",
                    _  => "Erro de disco"
                };
                finding.Detail = FirstData(data);
                break;

            // Only IDs 45, 49, 161 and 162 pass the query for volmgr, so the fallback text applies
            // only if the query changes. Detail is never set in this case.
            case "volmgr":
                finding.Category = "Erro de disco";
                finding.Summary = rec.Id switch
                {
                    45 or 49 => "Falha ao gravar página de memória no disco",
                    161 or 162 => "Problema com o arquivo de dump ou despejo de memória",
                    _ => "Erro do gerenciador de volumes"
                };
                break;

            // The query lets only IDs 129 and 11 through for these four providers, and both get
            // the same summary.
            case "storahci":
            case "stornvme":
            case "iaStorAC":
            case "iaStorAVC":
                finding.Category = "Erro de disco";
                finding.Summary = "Timeout/reset no controlador de armazenamento (SSD/HD)";
                break;

            case "Ntfs":
                finding.Category = "Sistema de arquivos";
                finding.Summary = rec.Id switch
                {
                    55 => "Corrupção detectada no sistema de arquivos NTFS",
                    98 => "Volume marcado como sujo (verificação recomendada)",
                    140 => "Falha ao gravar dados no disco",
                    _ => "Evento NTFS"
                };
                break;

            // These events are queried but labelled "Informativo", which keeps them apart from the
            // failure categories.
            case "Microsoft-Windows-DistributedCOM":
                finding.Category = "Informativo";
                finding.Summary = "Permissão DCOM (comum, raramente causa de tela azul)";
                break;

            default:
                // Returning null makes Scan skip the record. Given the query, only an empty
                // provider name or a name outside the listed cases lands here.
                return null;
        }
        return finding;
    }

    /// <summary>
    /// Example: ["a","b","c","d"] gives "a | b | c". An empty list gives null instead of "".
    /// </summary>
    private static string? FirstData(List<string> data) =>
        data.Count > 0 ? string.Join(" | ", data.Take(3)) : null;

    /// <summary>Extrai valores &lt;Data&gt; do XML do evento (suporta atributos como Name="...").</summary>
    private static List<string> ExtractDataValues(string xml)
    {
        var list = new List<string>();
        // The pattern is non-greedy, so it matches each Data element separately and keeps them in
        // document order. A self-closing <Data/> has no closing tag and does not match. Without
        // RegexOptions.Singleline, "." does not match newlines, so a value containing a line break
        // is not captured.
        foreach (Match m in Regex.Matches(xml, @"<Data[^>]*>(.*?)</Data>"))
        {
            // The value is HTML-decoded so that entities escaped in the XML (such as &lt;) reach
            // the summaries as plain characters.
            var val = WebUtility.HtmlDecode(m.Groups[1].Value);
            if (!string.IsNullOrWhiteSpace(val)) list.Add(val);
        }
        return list;
    }

    /// <summary>Verifica se existe evento 4101 (driver de vídeo parado e recuperado) recente.</summary>
    public static bool HasRecentDisplayTdr(int daysBack = 7)
    {
        // The query has no time filter. Only the newest 4101 record is read, and its TimeCreated
        // is compared with the cutoff here. Any exception, for example a missing log or denied
        // access, yields false.
        try
        {
            var since = DateTime.Now.AddDays(-daysBack);
            var query = $@"*[System[Provider[@Name='Display'] and (EventID=4101)]]";
            var log = new EventLogReader(new EventLogQuery("System", PathType.LogName, query) { ReverseDirection = true });
            EventRecord? rec;
            // A using block accepts a null rec, so an empty result returns false without a
            // separate null check before disposal.
            using (log)
            using (rec = log.ReadEvent())
                return rec != null && rec.TimeCreated.HasValue && rec.TimeCreated.Value >= since;
        }
        catch { return false; }
    }
}
