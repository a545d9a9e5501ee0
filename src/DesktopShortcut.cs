using System;
using System.IO;
using System.Windows.Forms;

namespace DiagPC;

// Garante que exista um atalho "DiagPC" na área de trabalho (apontando para o exe em uso).
public static class DesktopShortcut
{
    public static void Garantir()
    {
        string? exe = Application.ExecutablePath;
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
        Type? t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return;
        dynamic shell = Activator.CreateInstance(t)!;
        if (shell == null) return;

        string[] ondes =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), // Área de Trabalho pública (todos os usuários)
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop)                 // Área de Trabalho do usuário atual
        };

        foreach (var onde in ondes)
        {
            try
            {
                if (string.IsNullOrEmpty(onde) || !Directory.Exists(onde)) continue;
                string lnkPath = Path.Combine(onde, "DiagPC.lnk");
                dynamic link = shell.CreateShortcut(lnkPath);
                link.TargetPath = exe;
                link.WorkingDirectory = Path.GetDirectoryName(exe);
                link.IconLocation = exe + ",0";
                link.Description = "Diagnóstico de hardware — BRAVOFEN";
                link.Save();
            }
            catch { continue; }   // sem permissão neste local — tenta o próximo
            break;                // criado com sucesso — não escreve duplicado nos outros locais
        }
    }

    // Remove cópias antigas do exe deixadas na pasta do app (arquivos .new e versões não mais novas que a atual).
    // Vão para a lixeira (reversível).
    public static void LimparCopiasAntigas()
    {
        string? exe = Application.ExecutablePath;
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
        string? dir = Path.GetDirectoryName(exe);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        string atual = Path.GetFullPath(exe);
        Version local = Updater.LocalVersion;
        foreach (var f in Directory.EnumerateFiles(dir, "DiagPC*.exe*"))
        {
            try
            {
                if (string.Equals(Path.GetFullPath(f), atual, StringComparison.OrdinalIgnoreCase)) continue;
                bool ehNew = f.EndsWith(".new", StringComparison.OrdinalIgnoreCase);
                bool ehExe = f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                if (!ehNew && !ehExe) continue;
                if (ehExe)
                {
                    Version? v = null;
                    try { Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.GetFullPath(f)).FileVersion, out v); } catch { }
                    if (v == null || v > local) continue; // nunca apaga algo mais novo que a versão em uso
                }
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(f,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                DiagPcApi.LogClient("copia_antiga_removida", Path.GetFileName(f));
            }
            catch { }
        }
    }
}
