using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace DiagPC;

/// <summary>
/// Integração com o servidor do técnico: login/PIN persistente, gestão de créditos e
/// sincronização de relatório em tempo real.
/// </summary>
public static class DiagPcApi
{
    public static readonly string ApiUrl = ResolveApiUrl();

    /// <summary>Resolve o servidor: api_url.txt ao lado do exe só vale se apontar para localhost (dev);
    /// nos demais casos usa o padrão de produção.</summary>
    private static string ResolveApiUrl()
    {
        try
        {
            var f = Path.Combine(AppContext.BaseDirectory, "api_url.txt");
            if (File.Exists(f))
            {
                var u = File.ReadAllText(f).Trim();
                var host = new Uri(u).Host;
                if (host == "localhost" || host == "127.0.0.1") return u; // dev
                // produção: ignora override antigo e usa o padrão
            }
        }
        catch { }
        return "https://diagpc-server.example/api/diagpc.php";
    }

    /// <summary>Com o api_url.txt local, os demais endereços que o programa usa vão para a mesma
    /// origem (só o caminho é mantido); sem ele, ficam como estão.</summary>
    public static string LocalUrl(string url)
    {
        var api = new Uri(ApiUrl);
        if (!api.IsLoopback) return url;
        return new UriBuilder(new Uri(url)) { Scheme = api.Scheme, Host = api.Host, Port = api.Port }.Uri.ToString();
    }

    /// <summary>Idem para um host (ping, DNS): com o api_url.txt local, o host da API.</summary>
    public static string LocalHost(string host)
    {
        var api = new Uri(ApiUrl);
        return api.IsLoopback ? api.Host : host;
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Chave do programa, enviada em toda chamada no campo device_key.</summary>
    public static string DeviceKey => System.Text.Encoding.ASCII.GetString(Convert.FromBase64String("STNDVDBfRGlhZ1BDX0suM19UaDMzX0szMV8hX0V4dDNybkFsX0RhdGFiMWI="));

    private static string TokenPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiagPC", "session.token");

    public static string? SavedToken
    {
        get { try { return File.ReadAllText(TokenPath).Trim(); } catch { return null; } }
    }

    public static void SaveToken(string token)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            File.WriteAllText(TokenPath, token);
        }
        catch { }
    }

    public static void Logout()
    {
        try { File.Delete(TokenPath); } catch { }
    }

    /// <summary>Identificação curta do computador para telemetria (técnico sabe de qual ele falou).</summary>
    public static string MachineId
    {
        get
        {
            try
            {
                // MachineGuid do Windows — estável e único
                var g = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")?.ToString() ?? "";
                return g.Length >= 8 ? g[..8].ToUpperInvariant() : g.ToUpperInvariant();
            }
            catch { return "PC"; }
        }
    }

    private static async Task<JsonObject> PostAsync(Dictionary<string, string> fields, int timeoutSeg = 15)
    {
        fields["device_key"] = DeviceKey; // gate: sem isso o servidor nem 'ouve'
        using var own = timeoutSeg == 15 ? null : new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeg) };
        var http = own ?? Http;
        var resp = await http.PostAsync(ApiUrl, JsonContent.Create(fields));
        var txt = await resp.Content.ReadAsStringAsync();
        return JsonNode.Parse(txt) as JsonObject ?? throw new Exception("Resposta inválida do servidor.");
    }

    /// <summary>Cadastra (PIN novo) ou faz login (PIN existente). Retorna o token e o saldo.</summary>
    public static async Task<(string token, int facil, int pro)> LoginAsync(string contato, string senha, bool cadastrar)
    {
        var r = await PostAsync(new() { ["action"] = cadastrar ? "register" : "login", ["contato"] = contato, ["senha"] = senha });
        if ((bool?)r["ok"] == true)
            return ((string)r["token"]!, (int)r["usos_gratis"]!, (int)r["creditos"]!);
        throw new Exception((string?)r["erro"] ?? "Falha na autenticação.");
    }

    /// <summary>Saldo atual (na inicialização). Retorna null se offline; lança SessionExpiredException
    /// se o servidor diz que o token não existe mais (cadastro resetado) — aí o cliente pede novo PIN.</summary>
    public static async Task<(int facil, int pro, string contato)?> BalanceAsync(string token)
    {
        try
        {
            var r = await PostAsync(new() { ["action"] = "balance", ["token"] = token });
            if ((bool?)r["ok"] == true)
                return ((int)r["usos_gratis"]!, (int)r["creditos"]!, (string?)r["contato"] ?? "");
            if (((string?)r["erro"] ?? "").Contains("inválid", StringComparison.OrdinalIgnoreCase))
                throw new SessionExpiredException();
            return null;
        }
        catch (SessionExpiredException) { throw; }
        catch { return null; }
    }

    /// <summary>Consome 1 crédito/uso e devolve (tipo, usos grátis, créditos).
    /// Lança SessionExpiredException se o servidor diz que o token não existe mais,
    /// NoCreditsException se o erro fala de crédito/saldo e Exception nos demais casos.</summary>
    public static async Task<(string tipo, int info1, int info2)> UseAsync(string token)
    {
        var r = await PostAsync(new() { ["action"] = "use", ["token"] = token, ["machine"] = MachineId });
        if ((bool?)r["ok"] == true)
            return ((string)r["tipo"]!, (int)r["usos_gratis"]!, (int)r["creditos"]!);
        var erro = (string?)r["erro"] ?? "Sem créditos.";
        if (erro.Contains("inválid", StringComparison.OrdinalIgnoreCase))
            throw new SessionExpiredException();
        if (erro.Contains("crédito", StringComparison.OrdinalIgnoreCase) || erro.Contains("credito", StringComparison.OrdinalIgnoreCase) || erro.Contains("saldo", StringComparison.OrdinalIgnoreCase))
            throw new NoCreditsException(erro);
        throw new Exception(erro);
    }

    /// <summary>Análise Pro (IA). Retorna o texto estruturado e o nome do provedor que respondeu.
    /// Lança Exception com a mensagem do servidor quando a análise não é feita.</summary>
    public static async Task<(string texto, string provedor)> AiAnaliseAsync(string? token, string relatorio)
    {
        var r = await PostAsync(new()
        {
            ["action"] = "ai_analise",
            ["token"] = token ?? "",
            ["relatorio"] = relatorio
        }, timeoutSeg: 90);
        if ((bool?)r["ok"] == true)
            return ((string)r["texto"]!, (string?)r["provedor"] ?? "");
        throw new Exception((string?)r["erro"] ?? "IA indisponível.");
    }

    public static async Task<string> EnviarRelatorioAsync(string? token, string numero, string resumo)
    {
        var r = await PostAsync(new() { ["action"] = "enviar_relatorio", ["token"] = token ?? "", ["numero"] = numero, ["resumo"] = resumo });
        if ((bool?)r["ok"] == true) return "Enviado!";
        throw new Exception((string?)r["erro"] ?? "Falha no envio.");
    }

    /// <summary>Envia o relatório atual ao servidor (1 linha por etapa, upsert). Lança em erro de rede/app.</summary>
    public static async Task ReportSyncAsync(string token, string sessao, string etapa, string status, string conteudo, string? pedido = null)
    {
        var r = await PostAsync(new()
        {
            ["action"] = "report",
            ["token"] = token ?? "",
            ["sessao"] = sessao,
            ["machine"] = MachineId,
            ["etapa"] = etapa,
            ["status"] = status,
            ["conteudo"] = conteudo,
            ["pedido"] = pedido ?? ""
        });
        if ((bool?)r["ok"] != true)
            throw new Exception("Servidor recusou o relatório: " + ((string?)r["erro"] ?? "resposta inesperada"));
    }

    /// <summary>Saúde da última sincronização — null = ainda não tentou, true/false = resultado.</summary>
    public static bool? SyncOk;
    /// <summary>Quantas sincronizações falharam seguidas (zera no primeiro sucesso).</summary>
    public static int SyncFalhasSeguidas;
    /// <summary>Dispara sempre que o resultado de uma sincronização é registrado.</summary>
    public static event Action? SyncHealthChanged;

    /// <summary>Sync em segundo plano (não bloqueia a tela) com lock — no máximo 1 envio por vez;
    /// se já houver um em curso, esta chamada é ignorada. O snapshot é tirado aqui, só o envio
    /// roda em background.</summary>
    public static void SyncReportBackground(string token, ReportWriter w)
    {
        if (!_syncLock.Wait(0)) return;
        var snap = w.Snapshot();
        var sessao = w.Sessao; var etapa = w.EtapaAtual; var st = w.StatusApi;
        _ = Task.Run(async () => { try { await ReportSyncAsync(token, sessao, etapa, st, snap, w.Pedido); MarcaSync(true); } catch (Exception ex) { MarcaSync(false, ex.Message); } finally { _syncLock.Release(); } });
    }

    /// <summary>Envio final aguardado (com timeout de 12s) para que o relatório completo chegue ao
    /// servidor antes do PDF/Encerramento.</summary>
    public static async Task SyncReportFinalAsync(string token, ReportWriter w)
    {
        try
        {
            var snap = w.Snapshot();
            await ReportSyncAsync(token, w.Sessao, w.EtapaAtual, w.StatusApi, snap, w.Pedido).WaitAsync(TimeSpan.FromSeconds(12));
            MarcaSync(true);
        }
        catch (Exception ex) { MarcaSync(false, ex.Message); }
    }

    /// <summary>Telemetria do programa → servidor. O mesmo evento+detalhe repetido em menos de
    /// 1 minuto é ignorado; o envio é em background e falhas são descartadas.</summary>
    private static string _ultimoLog = "";
    private static DateTime _ultimoLogEm = DateTime.MinValue;
    private static readonly object _logLock = new();
    public static void LogClient(string evento, string detalhe)
    {
        var chave = evento + "|" + detalhe;
        lock (_logLock) { if (chave == _ultimoLog && (DateTime.Now - _ultimoLogEm).TotalMinutes < 1) return; _ultimoLog = chave; _ultimoLogEm = DateTime.Now; }
        var tok = SavedToken;
        _ = Task.Run(async () => { try { await PostAsync(new()
        {
            ["action"] = "log_client", ["token"] = tok ?? "", ["machine_id"] = MachineId,
            ["machine_name"] = Environment.MachineName, ["evento"] = evento,
            ["detalhe"] = detalhe.Length > 480 ? detalhe[..480] : detalhe,
            ["versao"]    = Updater.LocalVersion.ToString(),
        }); } catch { } });
    }

    /// <summary>Envia o resumo do diagnóstico para a notificação do admin. Best-effort.</summary>
    public static async Task NotifyAdminAsync(string token, string resumo, string machine)
    {
        try { await PostAsync(new() { ["action"] = "notify_admin", ["token"] = token ?? "", ["resumo"] = resumo, ["machine"] = machine }); }
        catch { }
    }

    /// <summary>Benchmark comparável entre máquinas. Devolve a resposta do servidor quando ok, senão null.</summary>
    public static async Task<JsonObject?> BenchmarkAsync(string token, string sessao, MachineSpecs s)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var r = await PostAsync(new()
        {
            ["action"] = "benchmark", ["token"] = token ?? "", ["sessao"] = sessao, ["machine"] = MachineId,
            ["fabricante"] = s.Fabricante, ["modelo"] = s.Modelo, ["cpu"] = s.Cpu, ["gpu"] = s.Gpu,
            ["ram_gb"] = s.RamGb > 0 ? s.RamGb.ToString("0.0", inv) : "", ["disco_tipo"] = s.DiscoTipo, ["os"] = s.Os,
            ["disco_mbs"] = s.DiscoMbs > 0 ? s.DiscoMbs.ToString("0", inv) : "",
            ["boot_seg"] = s.BootSeg >= 0 ? s.BootSeg.ToString() : "", ["mem_pct"] = s.MemPct >= 0 ? s.MemPct.ToString() : "",
            ["temp_max"] = s.TempMax >= 0 ? s.TempMax.ToString("0.0", inv) : "", ["nota"] = s.Nota
        });
        return (bool?)r["ok"] == true ? r : null;
    }

    private static void MarcaSync(bool ok, string erro = "")
    {
        SyncOk = ok;
        SyncError = erro;
        SyncFalhasSeguidas = ok ? 0 : SyncFalhasSeguidas + 1;
        try { SyncHealthChanged?.Invoke(); } catch { }
    }
    public static string SyncError = "";
    /// <summary>Impede sync concorrentes em background — um por vez basta.</summary>
    private static readonly System.Threading.SemaphoreSlim _syncLock = new(1, 1);
}
