using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace DiagPC;

/// <summary>
/// Resolução, taxa de atualização e escala de cada monitor; aplica a resolução nativa e a escala
/// recomendada (user32 EnumDisplaySettings/ChangeDisplaySettingsEx e o registro do usuário).
/// </summary>
public static class DisplayAudit
{
    /// <summary>
    /// A zero in the native or Hz fields means the value could not be read, and AbaixoDaNativa is
    /// then false.
    /// </summary>
    public class MonitorInfo
    {
        public string DeviceName { get; set; } = "";
        public string Nome { get; set; } = "";
        public int AtualW { get; set; }
        public int AtualH { get; set; }
        public int AtualHz { get; set; }
        public int NativoW { get; set; }
        public int NativoH { get; set; }
        public int MaxHzNativo { get; set; }
        public int DpiPct { get; set; } = 100;
        public double DiagonalPol { get; set; }
        public bool AbaixoDaNativa => NativoW > 0 && (AtualW < NativoW || AtualH < NativoH);
        /// <summary>Pela densidade de pixels quando a diagonal é conhecida; senão pela largura nativa.</summary>
        public int DpiRecomendado
        {
            get
            {
                int w = NativoW > 0 ? NativoW : AtualW, h = NativoH > 0 ? NativoH : AtualH;
                if (DiagonalPol > 0)
                {
                    // Example: 1920x1080 on 15.6 inches is about 2203 pixels on the diagonal, or
                    // 141 ppi, so the result is 125%.
                    double ppi = Math.Sqrt((double)w * w + (double)h * h) / DiagonalPol;
                    return ppi < 120 ? 100 : ppi < 144 ? 125 : ppi < 192 ? 150 : 200;
                }
                // Without a diagonal, a width of 1920 gives 100, 2560 gives 125 and 3840 gives
                // 150.
                return w <= 1920 ? 100 : w <= 2560 ? 125 : 150;
            }
        }
    }

    /// <summary>
    /// Field order and sizes mirror the native user32 structure, and reordering them breaks
    /// marshaling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE devMode, IntPtr hwnd, int flags, IntPtr lParam);

    const int ENUM_CURRENT_SETTINGS = -1, CDS_UPDATEREGISTRY = 1;
    const int DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000, DM_DISPLAYFREQUENCY = 0x400000;

    /// <summary>
    /// dmSize must be filled in before the struct is passed to user32, so every mode starts from
    /// here.
    /// </summary>
    static DEVMODE NewMode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    public static List<MonitorInfo> Collect()
    {
        var list = new List<MonitorInfo>();
        int dpiPct = 100;
        // One scale is used for all monitors, read from the desktop DC: 120 dpi gives 125% and 144
        // gives 150%. On any failure it stays at 100.
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); dpiPct = (int)Math.Round(g.DpiX * 100 / 96); } catch { }
        foreach (var s in Screen.AllScreens)
        {
            var m = new MonitorInfo
            {
                DeviceName = s.DeviceName, Nome = s.Primary ? "Monitor principal" : s.DeviceName.TrimStart('\\', '.'),
                AtualW = s.Bounds.Width, AtualH = s.Bounds.Height, DpiPct = dpiPct,
            };
            try
            {
                var cur = NewMode();
                if (EnumDisplaySettings(s.DeviceName, ENUM_CURRENT_SETTINGS, ref cur)) m.AtualHz = cur.dmDisplayFrequency;
                // Maior modo suportado = resolução nativa; o maior Hz nela é o máximo do painel.
                var mode = NewMode();
                for (int i = 0; EnumDisplaySettings(s.DeviceName, i, ref mode); i++)
                {
                    long area = (long)mode.dmPelsWidth * mode.dmPelsHeight, nativa = (long)m.NativoW * m.NativoH;
                    // The first mode with the largest area sets the size. Later modes of equal
                    // area can only raise the Hz.
                    if (area > nativa) { m.NativoW = mode.dmPelsWidth; m.NativoH = mode.dmPelsHeight; m.MaxHzNativo = mode.dmDisplayFrequency; }
                    else if (area == nativa) m.MaxHzNativo = Math.Max(m.MaxHzNativo, mode.dmDisplayFrequency);
                }
            }
            catch { /* sem user32: fica só a resolução atual */ }
            list.Add(m);
        }
        return list;
    }

    internal static string SetMode(string device, int w, int h, int hz)
    {
        try
        {
            var mode = NewMode();
            mode.dmPelsWidth = w; mode.dmPelsHeight = h; mode.dmDisplayFrequency = hz;
            // With hz 0 the frequency flag is left out, so only width and height are requested.
            mode.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | (hz > 0 ? DM_DISPLAYFREQUENCY : 0);
            // CDS_UPDATEREGISTRY also stores the mode for later sessions. A return of 0 is the
            // success code.
            int r = ChangeDisplaySettingsEx(device, ref mode, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero);
            return r == 0 ? $"Aplicado {w}x{h}" + (hz > 0 ? $"@{hz}Hz." : ".") : $"Falha ao aplicar {w}x{h} (código {r}).";
        }
        catch (Exception ex) { return $"Falha ao aplicar {w}x{h}: {ex.Message}"; }
    }

    public static string ApplyNativeResolution(MonitorInfo m) => SetMode(m.DeviceName, m.NativoW, m.NativoH, m.MaxHzNativo);

    public static string ApplyRecommendedDpi(int pct)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop");
            // LogPixels is in dpi and uses integer division: 125% gives 120, 150% gives 144 and
            // 175% gives 168.
            k.SetValue("LogPixels", pct * 96 / 100, RegistryValueKind.DWord);
            k.SetValue("Win8DpiScaling", 1, RegistryValueKind.DWord);
            return $"Escala {pct}% aplicada (vale após logoff).";
        }
        catch (Exception ex) { return "Falha ao ajustar a escala: " + ex.Message; }
    }
}

/// <summary>Guarda a resolução do monitor principal antes de instalar driver de vídeo e a reaplica depois.</summary>
public static class DisplayResolutionGuard
{
    public static (int, int, int) CapturarAtual()
    {
        var m = DisplayAudit.Collect().FirstOrDefault();
        return m == null ? (0, 0, 0) : (m.AtualW, m.AtualH, m.AtualHz);
    }

    public static void AplicarPosInstalacao(int w, int h, int hz, Action<string> log)
    {
        if (w <= 0 || h <= 0) return;
        var m = DisplayAudit.Collect().FirstOrDefault();
        // An hz of 0 accepts any refresh rate as preserved. When no screen is found it also
        // reports the resolution as preserved.
        if (m == null || (m.AtualW == w && m.AtualH == h && (hz == 0 || m.AtualHz == hz)))
        {
            log("    resolução preservada após o driver.");
            return;
        }
        log($"    driver mudou a resolução para {m.AtualW}x{m.AtualH} — restaurando {w}x{h}...");
        log("    " + DisplayAudit.SetMode(m.DeviceName, w, h, hz));
    }
}
