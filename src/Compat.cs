using System.Runtime.CompilerServices;

// APIs do .NET 8 que o net48 (e o Mono) não têm e o pacote Polyfill não cobre.
static class Compat
{
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Environment)
    {
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
    }

    // Sem dica nativa no WinForms do net48: o texto só é guardado.
    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var t) ? t : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value); }
        }
    }

    extension(Application)
    {
        // O net48 lê o DPI do sistema no início; não há modo a escolher em tempo de execução.
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }
}

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
