namespace DiagPC;

/// <summary>
/// Latência de drivers: tempo de CPU gasto em DPC e interrupções (contadores de desempenho do
/// Windows), amostrado por alguns segundos.
/// </summary>
public static class DpcCheck
{
    public static (Grade Grade, string Summary, List<string> Lines) Run()
    {
        var lines = new List<string>();
        try
        {
            using var dpc = new System.Diagnostics.PerformanceCounter("Processor", "% DPC Time", "_Total");
            using var isr = new System.Diagnostics.PerformanceCounter("Processor", "% Interrupt Time", "_Total");
            dpc.NextValue(); isr.NextValue();
            double dpcMax = 0, isrMax = 0, dpcSum = 0;
            const int amostras = 8;
            for (int i = 0; i < amostras; i++)
            {
                Thread.Sleep(1000);
                double d = dpc.NextValue(), n = isr.NextValue();
                dpcSum += d; dpcMax = Math.Max(dpcMax, d); isrMax = Math.Max(isrMax, n);
            }
            double media = dpcSum / amostras;
            lines.Add($"DPC: média {media:F1}% · pico {dpcMax:F1}% da CPU");
            lines.Add($"Interrupções: pico {isrMax:F1}% da CPU");
            // Acima de ~5% de DPC contínuo o áudio estala; picos acima de 10% travam vídeo.
            var g = media > 5 || dpcMax > 15 ? Grade.Ruim
                  : media > 2 || dpcMax > 8 || isrMax > 8 ? Grade.Alerta
                  : Grade.Otimo;
            return (g, g == Grade.Otimo ? "Latência de drivers normal" : $"DPC alto: média {media:F1}%, pico {dpcMax:F1}%", lines);
        }
        catch (Exception ex)
        {
            lines.Add("Contadores de DPC indisponíveis: " + ex.Message);
            return (Grade.Bom, "Medição de DPC indisponível", lines);
        }
    }
}
