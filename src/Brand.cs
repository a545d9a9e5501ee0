/*
 * Loads brand images embedded in the assembly under the "DiagPC." resource prefix and caches Logo,
 * Emblem and the base64 small logo in static fields on first access. A missing resource gives a
 * 1×1 bitmap or an empty string instead of throwing, and that placeholder is cached too. AppIcon
 * is not cached: each get extracts a new icon from the executable, or null on failure.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace DiagPC;

/// <summary>Logos embutidas da marca BRAVOFEN.
/// Carregadas do assembly como recurso (DiagPC.logo_diagpc.png etc.).</summary>
public static class Brand
{
    private static Image? _logo, _emblem;
    private static string? _logoB64;

    /// <summary>Logo completa do DIAGPC.</summary>
    public static Image Logo => _logo ?? (_logo = LoadImage("logo_diagpc.png"));
    /// <summary>Emblema da marca.</summary>
    public static Image Emblem => _emblem ?? (_emblem = LoadImage("logo_emblem.png"));
    /// <summary>Ícone do executável (extraído do próprio DiagPC.exe).</summary>
    public static Icon? AppIcon
    {
        get { try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { return null; } }
    }
    /// <summary>PNG reduzido do logo (base64).</summary>
    public static string LogoBase64 => _logoB64 ?? (_logoB64 = LoadB64("logo_diagpc_sm.png"));

    public const string WhatsAppQrBase64 =
        "iVBORw0KGgoAAAANSUhEUgAAAKAAAACgAQMAAACxAfVuAAAABlBMVEX///8AAABVwtN+AAAACXBIWXMAAA7EAAAOxAGVKw4bAAAC6klEQVRIia2WMa6sMAxFjVzQkQ1Ek21QILGlTEdFMhXdsCWkKdhGpGwAOooI/5v3/vvVK4j40B2kEF/b1yb67XFyku0lkLbB6poGAbgOLTW9iISGKPro5Qj0KIBPeVP12WjkGefWfEQphN1TXtFr0irU7IshvxarlUj0BpH9B5jD3D/ezEEFx1Oin9ivQYjcPT9v/YyztnHSP8pfhF8ZXSwpnKmMsP+X5kvQyZxGfpsXErVRrZ1uw12oFqKx30MVXMKPjI/HWQCfy9jLYs0r2Vw2Ufh4FECLovGdSy442QLxFJezAFYoG6ikiTei4OKUaiqAat36OSnZIyqEDz2kPtyFDTQ6WRLExp1JDwYqFcD2mSzPcRdPDi8JVCqA9cke75vnhD7WQ1zPAji2tvf9nkYjmsQbr9vbsMFL/QuaI+tI28QrFUAlKBjGMdomSgOM5SiBI8oWH+KMilcaKqX6UQAriDuS1Y2RHE8YInzxOnSroOfIzII0G8/y5Qx3oc+VTFVQ+Z56YNjadQhX7OXjUTiz2UKNe6KPrkMnvqMe1wkqoRn5YCmBT0QCI4BGiIw9elnoNlyoq9IzKxU3FM7X7LoObS2YXVZXMfcR0mby3LwM3fpK1GHGwAg8enn6zvtVSPX82TjbmzMbXOl7TFyGTWsx42BBGE9KDjPp/nEXVsuYTdLsmJgYOywM478Om5Z4R5DWeGhVs6B0CmC1yoK0xhkz28cJn3MbXocLkgyVCBMT5+Lklu5ChaxnZ3jD1pSGL+Squw7H3vO+5LKZ4xYGjT2kBDaE7sGl8gpjzYRLLWcBVEeVqrwFxY0lWwC1JdAt6vPGzoCGgyAQWZZwF+LBmJAAZ9AKtnbwWgKxWfVYNLNK2ARcwuR6FEDsdbxnE4AvkZloYFzpOsyu+HerhKmiCWU9/wd8wxmge9z0QD/r63XY2bwaYZGAtZhDtyUQYXZYC3GiUB4SXo4SmEVGivnUFKzAVFN93oW/PX8A4rEwRDec9JoAAAAASUVORK5CYII=";

    private static Image LoadImage(string name)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DiagPC." + name);
        // A blank 1×1 bitmap keeps Logo and Emblem non-null when the resource is absent.
        if (s == null) return new Bitmap(1, 1);
        // A copy, since the image must not depend on the stream disposed here.
        using var img = Image.FromStream(s);
        return new Bitmap(img);
    }

    private static string LoadB64(string name)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DiagPC." + name);
        // An empty string is non-null, so LogoBase64 caches it and never retries the lookup.
        if (s == null) return "";
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        // The whole resource is buffered in memory and then encoded as one base64 string.
        return Convert.ToBase64String(ms.ToArray());
    }
}
