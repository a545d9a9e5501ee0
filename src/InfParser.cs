/*
 * Turns the text of a driver .inf file into a provider, version, date, class and a list of
 * hardware IDs, and guesses a driver folder's architecture from its path. Parse makes two passes
 * over the same filtered lines. The first pass fills the [Strings] table, the model-section names
 * listed under [Manufacturer], and the [Version] and [Class] values. The second pass needs those
 * model names: it reads hardware IDs only from sections whose name, or the part before its first
 * '.', is one of them. Finally, %token% values are replaced from the string table.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DiagPC;

/// <summary>Parser de arquivos .inf de driver.</summary>
public static class InfParser
{
    /// <summary>
    /// Result of Parse; a null field means the key was not found. Hwids keeps first-seen order
    /// without exact duplicates.
    /// </summary>
    public class Parsed
    {
        public string? Provider;
        public string? Version;
        public string? Date;
        public string? Class;
        public List<string> Hwids = [];
    }

    public static Parsed? Parse(string text)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Drops empty lines and whole-line ';' comments here, so both passes below see the same
        // list.
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !string.IsNullOrWhiteSpace(l) && !l.TrimStart().StartsWith(';')).ToList();
        // Text made only of blank lines and comments yields null at once.
        if (lines.Count == 0) return null;

        var p = new Parsed();
        string section = "";
        var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var manufacturers = new List<string>();

        foreach (string line in lines)
        {
            // Removes everything from the first ';' to the end of the line, so trailing comments
            // never reach the key/value splits.
            string t = Regex.Replace(line.Trim(), @";.*$", "").Trim();
            if (t.Length == 0) continue;

            var m = Regex.Match(t, @"^\[(.+)\]$");
            if (m.Success)
            {
                section = m.Groups[1].Value.Trim();
                continue;
            }
            if (section.Equals("Strings", StringComparison.OrdinalIgnoreCase))
            {
                var kv = t.Split('=', 2);
                if (kv.Length == 2) strings[kv[0].Trim()] = kv[1].Trim();
                continue;
            }
            if (section.Equals("Manufacturer", StringComparison.OrdinalIgnoreCase))
            {
                var kv = t.Split('=', 2);
                if (kv.Length == 2)
                {
                    // For "%Mfg% = Models, NTamd64" only "Models" is kept; later entries such as
                    // the decoration "NTamd64" are dropped here.
                    string model = kv[1].Split(',')[0].Trim();
                    if (!string.IsNullOrEmpty(model)) manufacturers.Add(model);
                }
                continue;
            }
            if (section.Equals("Version", StringComparison.OrdinalIgnoreCase))
            {
                var kv = t.Split('=', 2);
                if (kv.Length == 2)
                {
                    string key = kv[0].Trim(), val = kv[1].Trim();
                    if (key.Equals("DriverVer", StringComparison.OrdinalIgnoreCase))
                    {
                        var d = val.Split(',');
                        p.Date = d.Length > 0 ? d[0].Trim() : null;
                        p.Version = d.Length > 1 ? d[1].Trim() : null;
                    }
                    else if (key.Equals("Provider", StringComparison.OrdinalIgnoreCase)) p.Provider = val;
                    else if (key.Equals("Class", StringComparison.OrdinalIgnoreCase)) p.Class = val;
                }
                continue;
            }
            if (section.Equals("Class", StringComparison.OrdinalIgnoreCase))
            {
                var kv = t.Split('=', 2);
                // A Class key in a [Class] section overwrites one taken from [Version] when it
                // comes later in the file.
                if (kv.Length == 2 && kv[0].Trim().Equals("Class", StringComparison.OrdinalIgnoreCase)) p.Class = kv[1].Trim();
            }
        }

        // Case-insensitive, so [models.ntamd64] still matches a Manufacturer entry written
        // "Models".
        var manSet = new HashSet<string>(manufacturers, StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines)
        {
            string t = Regex.Replace(line.Trim(), @";.*$", "").Trim();
            var m = Regex.Match(t, @"^\[(.+)\]$");
            if (m.Success)
            {
                string name = m.Groups[1].Value.Trim();
                string baseName = name.Split('.')[0];
                // With "Models" in the set, both [Models] and [Models.NTamd64] become "MODELS:"
                // sections. Every other header resets section, so IDs stop at the next header.
                section = manSet.Contains(name) || manSet.Contains(baseName) ? "MODELS:" + name : name;
                continue;
            }
            if (section.StartsWith("MODELS:"))
            {
                var kv = t.Split('=', 2);
                if (kv.Length < 2) continue;
                // The text before the first comma is the install section and is skipped. For
                // "%Dev% = Inst, PCI\VEN_1&DEV_2, PCI\VEN_1", both PCI entries are read.
                int comma = kv[1].IndexOf(',');
                if (comma < 0) continue;
                foreach (string hw in kv[1][(comma + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string hwid = hw.Trim();
                    // IDs shorter than 6 characters are ignored. The duplicate check is
                    // case-sensitive, so IDs that differ only in case are both kept.
                    if (hwid.Length >= 6 && !p.Hwids.Contains(hwid)) p.Hwids.Add(hwid);
                }
            }
        }
        // Provider/Class dados como %token% vêm da seção [Strings] (sem as aspas).
        string? Resolve(string? v) => v != null && v.Length > 2 && v[0] == '%' && v[v.Length - 1] == '%' && strings.TryGetValue(v.Substring(1, v.Length - 2), out var sv) ? sv.Trim('"') : v;
        // The length check rejects "%%", and a token with no [Strings] entry is left as the raw
        // %token% text.
        p.Provider = Resolve(p.Provider);
        p.Class = Resolve(p.Class);
        // A file with neither hardware IDs nor a Provider counts as unparsed and returns null.
        return p.Hwids.Count > 0 || p.Provider != null ? p : null;
    }

    /// <summary>Tentativa de inferir arquitetura pela pasta do driver.</summary>
    public static string InferArch(string path)
    {
        // Checked before x86, so a path with both "\x64\" and "\x86\" segments reports x64. A path
        // such as "C:\drv\x64" matches through EndsWith because it has no trailing backslash.
        if (path.Contains(@"\x64\", StringComparison.OrdinalIgnoreCase) ||
            path.Contains(@"\64\", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith("x64", StringComparison.OrdinalIgnoreCase)) return "x64";
        if (path.Contains(@"\x86\", StringComparison.OrdinalIgnoreCase) ||
            path.Contains(@"\86\", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith("x86", StringComparison.OrdinalIgnoreCase)) return "x86";
        // No matching segment or suffix gives "any".
        return "any";
    }
}
