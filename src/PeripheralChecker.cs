using System.Management;

namespace DiagPC;

/// <summary>Teclados, mouses, áudio, webcams e USB pelo Gerenciador de Dispositivos (WMI Win32_PnPEntity).</summary>
public static class PeripheralChecker
{
    public class Peripheral
    {
        public string Category { get; set; } = "";
        public string Name { get; set; } = "";
        public string Status { get; set; } = "";
        public bool HasError { get; set; }
    }

    static readonly (string Classe, string Categoria)[] Classes =
    {
        ("Keyboard", "Teclado"), ("Mouse", "Mouse"), ("AudioEndpoint", "Áudio"), ("Media", "Áudio"),
        ("Camera", "Webcam"), ("Image", "Webcam"), ("USB", "USB"),
    };

    static List<ManagementBaseObject> PnpEntities(string where)
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT Name, PNPClass, PNPDeviceID, ConfigManagerErrorCode, Status FROM Win32_PnPEntity WHERE " + where);
            return s.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch { return new(); }
    }

    public static List<Peripheral> DetectAll()
    {
        var list = new List<Peripheral>();
        foreach (var o in PnpEntities("PNPClass IS NOT NULL"))
        {
            string cls = o["PNPClass"]?.ToString() ?? "";
            var cat = Classes.FirstOrDefault(c => c.Classe.Equals(cls, StringComparison.OrdinalIgnoreCase)).Categoria;
            if (cat == null) continue;
            int.TryParse(o["ConfigManagerErrorCode"]?.ToString(), out int code);
            list.Add(new Peripheral
            {
                Category = cat,
                Name = o["Name"]?.ToString() ?? "Dispositivo desconhecido",
                Status = code == 0 ? "OK" : $"erro de driver (código {code})",
                HasError = code != 0,
            });
        }
        foreach (var cat in new[] { "Teclado", "Mouse", "Áudio", "Webcam" })
            if (!list.Any(p => p.Category == cat))
                list.Add(new Peripheral { Category = cat, Name = cat == "Webcam" ? "Nenhuma webcam detectada" : "Nenhum dispositivo detectado", Status = "—" });
        return list;
    }

    public static string Summarize(List<Peripheral> list)
    {
        var partes = list.GroupBy(p => p.Category)
            .Select(g => $"{g.Key}: {g.Count(p => !p.Name.StartsWith("Nenhum"))}" + (g.Any(p => p.HasError) ? $" ({g.Count(p => p.HasError)} com erro)" : ""));
        return "  Periféricos — " + string.Join(" | ", partes);
    }

    /// <summary>Dispositivos USB presentes agora.</summary>
    public static int CountUsbDevices() => PnpEntities("PNPDeviceID LIKE 'USB%'").Count;
}
