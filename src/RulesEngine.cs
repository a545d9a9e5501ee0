/*
 * Turns a DiagnosisReport into a list of Suspect entries sorted by confidence. Diagnose keeps one
 * Suspect per SuspectCategory in a dictionary and adds points to it from several sources in turn.
 * First come the parsed crash dumps, using the bug-check table and CategorizeModule for the
 * faulting module. Then come event counts and the SMART flag. Once every source has been added,
 * each score is capped at 95 and AddRecommendations fills in advice. When no source produced a
 * score, a single Unknown suspect with generic advice is returned instead, so the result is never
 * empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiagPC
{
    /// <summary>
    /// Transforma os dados coletados brutos em conclusões priorizadas. O ganho em relação
    /// a um relatório comum é exatamente este: em vez de jogar BugCheck + módulo + SMART
    /// + set de eventos na mão do usuário, o app já cruza os sinais e diz qual peça é a
    /// suspeita mais provável, com o nome do módulo, a explicação e o que fazer.
    /// 
    /// Regras implementadas (correlação multi-fonte):
    ///  - BugCheck 0x124 / WHEA                     -> CPU, fonte ou superaquecimento
    ///  - VIDEO_TDR / driver de vídeo no dump       -> placa de vídeo / driver de vídeo
    ///  - MEMORY_MANAGEMENT / PAGE_FAULT            -> RAM
    ///  - Kernel-Power sem BSOD                     -> desligamento abrupto (energia/bateria/fonte)
    ///  - erros de disco/NTFS e SMART               -> disco
    ///  - módulo do dump (antivírus, armazenamento, .sys) -> driver
    /// </summary>
    public static class RulesEngine
    {
        // Mapa BugCheck code -> suspeitos prováveis
        private static readonly Dictionary<uint, SuspectCategory[]> BugCheckSuspects = new()
        {
            [0x0A] = new[] { SuspectCategory.Drivers, SuspectCategory.Memory }, // IRQL_NOT_LESS_OR_EQUAL
            [0x1E] = new[] { SuspectCategory.Drivers, SuspectCategory.Memory }, // KMODE_EXCEPTION_NOT_HANDLED
            [0x3B] = new[] { SuspectCategory.Drivers, SuspectCategory.Memory },
            [0x50] = new[] { SuspectCategory.Memory, SuspectCategory.Drivers }, // PAGE_FAULT_IN_NONPAGED_AREA
            [0x7E] = new[] { SuspectCategory.Drivers, SuspectCategory.Memory },
            [0xBE] = new[] { SuspectCategory.Drivers },                          // ATTEMPTED_WRITE_TO_READONLY_MEMORY
            [0xC2] = new[] { SuspectCategory.Drivers, SuspectCategory.Memory },
            [0xC4] = new[] { SuspectCategory.Drivers },
            [0xC5] = new[] { SuspectCategory.Drivers, SuspectCategory.Memory }, // DRIVER_CORRUPTED_EXPOOL
            [0xD1] = new[] { SuspectCategory.Drivers, SuspectCategory.Memory },
            [0xDA] = new[] { SuspectCategory.Drivers },
            [0xEA] = new[] { SuspectCategory.Gpu },                              // THREAD_STUCK_IN_DEVICE_DRIVER
            [0x116] = new[] { SuspectCategory.Gpu },                             // VIDEO_TDR_ERROR
            [0x117] = new[] { SuspectCategory.Gpu },                             // VIDEO_TDR_TIMEOUT_DETECTED
            [0x119] = new[] { SuspectCategory.Gpu },                             // VIDEO_SCHEDULER_INTERNAL_ERROR
            [0x10E] = new[] { SuspectCategory.Gpu },
            [0x113] = new[] { SuspectCategory.Gpu },
            [0x124] = new[] { SuspectCategory.CpuPower, SuspectCategory.Thermal },// WHEA_UNCORRECTABLE_ERROR
            [0x9C] = new[] { SuspectCategory.CpuPower, SuspectCategory.Thermal }, // MACHINE_CHECK_EXCEPTION
            [0x101] = new[] { SuspectCategory.CpuPower },                        // CLOCK_WATCHDOG_TIMEOUT
            [0x133] = new[] { SuspectCategory.Drivers, SuspectCategory.Disk },   // DPC_WATCHDOG_VIOLATION
            [0x139] = new[] { SuspectCategory.Drivers, SuspectCategory.Memory }, // KERNEL_SECURITY_CHECK_FAILURE
            [0x1A] = new[] { SuspectCategory.Memory },                           // MEMORY_MANAGEMENT
            [0x19] = new[] { SuspectCategory.Memory, SuspectCategory.Drivers },  // BAD_POOL_HEADER
            [0xDE] = new[] { SuspectCategory.Disk },                             // POOL_CORRUPTION_IN_FILE_AREA
            [0x7A] = new[] { SuspectCategory.Disk, SuspectCategory.Memory },     // KERNEL_DATA_INPAGE_ERROR
            [0x77] = new[] { SuspectCategory.Disk, SuspectCategory.Memory },     // KERNEL_STACK_INPAGE_ERROR
            [0x154] = new[] { SuspectCategory.Disk },                            // UNEXPECTED_STORE_EXCEPTION
            [0x141] = new[] { SuspectCategory.Gpu },                             // VIDEO_ENGINE_TIMEOUT_DETECTED
            [0x7B] = new[] { SuspectCategory.Disk, SuspectCategory.Drivers },    // INACCESSIBLE_BOOT_DEVICE
            [0xED] = new[] { SuspectCategory.Disk },                             // UNMOUNTABLE_BOOT_VOLUME
            [0x24] = new[] { SuspectCategory.Disk, SuspectCategory.Memory },     // NTFS_FILE_SYSTEM
            [0x23] = new[] { SuspectCategory.Disk },                             // FAT_FILE_SYSTEM
            [0x1C7] = new[] { SuspectCategory.Disk, SuspectCategory.Memory },
            [0x12B] = new[] { SuspectCategory.Memory, SuspectCategory.Disk },    // FAULTY_HARDWARE_CORRUPTED_PAGE
            [0xEF] = new[] { SuspectCategory.Disk, SuspectCategory.WindowsCorruption }, // CRITICAL_PROCESS_DIED
            [0xF4] = new[] { SuspectCategory.Disk, SuspectCategory.WindowsCorruption }, // CRITICAL_OBJECT_TERMINATION
            [0x109] = new[] { SuspectCategory.Memory, SuspectCategory.WindowsCorruption }, // CRITICAL_STRUCTURE_CORRUPTION
            [0x74] = new[] { SuspectCategory.WindowsCorruption },                // BAD_SYSTEM_CONFIG_INFO
            [0x9F] = new[] { SuspectCategory.Drivers },                          // DRIVER_POWER_STATE_FAILURE
            [0xA0] = new[] { SuspectCategory.Drivers, SuspectCategory.CpuPower },
            [0xA5] = new[] { SuspectCategory.Drivers, SuspectCategory.WindowsCorruption }, // ACPI_BIOS_ERROR
            [0xE2] = new[] { SuspectCategory.Unknown },
            [0xFE] = new[] { SuspectCategory.Drivers },                          // BUGCODE_USB_DRIVER
        };

        /// <summary>
        /// Matched with an exact, case-sensitive comparison against the lowercased module name, so
        /// every entry must be a full lowercase file name.
        /// </summary>
        private static readonly string[] GpuDrivers = { "nvlddmkm.sys", "igdkmd64.sys", "igdkmdn64.sys", "atikmdag.sys", "amdkmdap.sys",
            "amdkmdag.sys", "dxgkrnl.sys", "dxgmms2.sys", "nvhda64v.sys" };

        /// <summary>
        /// Matched as substrings of the lowercased module name, so a short fragment such as "avg"
        /// tags any module whose name contains it. These entries are checked only after the GPU
        /// list has failed to match.
        /// </summary>
        private static readonly string[] AntivirusDrivers = { "avg", "avast", "asw", "kaspersky", "kl1.sys", "klflt", "mbam", "mbamservice",
            "mcafee", "symefa", "symefa64", "srtsp", "naveng", "bdvedisk", "eset", "ekrn", "fspy", "sophos",
            "savonaccess", "trend", "tmxpflt", "vsapint", "crowdstrike", "csagent", "sentinelagent" };

        /// <summary>
        /// Also substring matches, checked after the antivirus list, so a name containing both an
        /// antivirus fragment and a storage fragment is classed as Antivirus. For example,
        /// "stornvme.sys" matches here and becomes Disk.
        /// </summary>
        private static readonly string[] StorageDrivers = { "storahci", "stornvme", "iastor", "nvme", "sata", "disk.sys", "partmgr" };

        /// <summary>
        /// Reads r.Dumps, r.Events and r.Health without null checks, so all three must be set.
        /// Scores from different rules add together within a category before the final cap.
        /// </summary>
        public static List<Suspect> Diagnose(DiagnosisReport r)
        {
            // One Suspect per category; every rule that blames the same category adds to the same
            // Confidence and Evidence list.
            var scores = new Dictionary<SuspectCategory, Suspect>();
            // Creates the Suspect on first use. The title passed on later calls is ignored, so
            // each category keeps the title from its first creation.
            Suspect Get(SuspectCategory c, string title) { if (!scores.TryGetValue(c, out var s)) { s = new Suspect { Category = c, Title = title }; scores[c] = s; } return s; }

            // Only dumps that parsed count anywhere below. Unparsed dumps add no score and do not
            // block the Kernel-Power rule.
            var withDump = r.Dumps.Where(d => d.Parsed).ToList();

            // ---- 1) BugCheck exato + módulo no dump ----
            foreach (var d in withDump)
            {
                // A code missing from the table counts as Unknown, so the dump still adds score
                // and evidence.
                var suspects = BugCheckSuspects.TryGetValue(d.BugCheckCode, out var s) ? s : new[] { SuspectCategory.Unknown };
                // A code seen in more than one parsed dump weighs 30 per dump, otherwise 20.
                // Example: dumps with 0x50, 0x50 and 0x124 give Memory and Drivers 30 + 30 = 60
                // each, while CpuPower and Thermal get 20 each.
                int weight = withDump.Count > 1 && withDump.Count(x => x.BugCheckCode == d.BugCheckCode) > 1 ? 30 : 20;
                foreach (var sus in suspects)
                    Get(sus, TitleFor(sus)).Confidence += weight;

                // Aponta módulo específico como o maior carregador de confidence
                var moduleLower = d.FaultingModule?.ToLowerInvariant();
                // The module is used only when the dump names one outside the kernel core. In that
                // case the module's category gets the extra points and the evidence line.
                if (moduleLower != null && !d.FaultInKernelCore)
                {
                    // The module's category can differ from the table's. For example, 0x0A with
                    // "nvlddmkm.sys" gives Drivers and Memory 20 each, and Gpu 35 with the
                    // evidence.
                    var sus = CategorizeModule(moduleLower);
                    Get(sus, TitleFor(sus)).Confidence += 35;
                    // Get returns the same Suspect created on the line above, so the points and
                    // the evidence land on one object.
                    Get(sus, TitleFor(sus)).Evidence.Add($"Dump {Path.GetFileName(d.FilePath)} ({d.Timestamp:dd/MM HH:mm}): BSOD {d.BugCheckHex} {BugCheckNames.Get(d.BugCheckCode)} aponta para '{d.FaultingModule}'");
                }
                else
                {
                    // With no usable module, the evidence goes to the first category in the table
                    // entry, so each array lists its most likely suspect first.
                    Get(suspects[0], TitleFor(suspects[0])).Evidence.Add($"Dump {Path.GetFileName(d.FilePath)} ({d.Timestamp:dd/MM HH:mm}): BSOD {d.BugCheckHex} {BugCheckNames.Get(d.BugCheckCode)}");
                }
            }

            // ---- 2) Eventos ----
            int whea = r.Events.Count(e => e.Category == "Erro de hardware (WHEA)");
            // Counts events whose Category exactly equals one of these two strings; any other
            // spelling is not counted.
            int disk = r.Events.Count(e => e.Category == "Erro de disco" || e.Category == "Sistema de arquivos");
            // Counts every event from this provider, whatever its event ID.
            int desligamentosAbruptos = r.Events.Count(e => e.Provider == "Microsoft-Windows-Kernel-Power");
            // Counts events that carry a bug-check code; these block the abrupt-shutdown rule
            // below.
            int bsodEvents = r.Events.Count(e => e.BugCheckCode.HasValue);

            // Each WHEA event adds 15, capped at 60: 3 events give 45, and 5 or more give 60.
            if (whea > 0)
            {
                var s = Get(SuspectCategory.CpuPower, TitleFor(SuspectCategory.CpuPower));
                s.Confidence += Math.Min(60, whea * 15);
                s.Evidence.Add($"{whea} evento(s) WHEA — o próprio hardware reportou erro à CPU.");
            }
            // Each disk or file-system event adds 8, capped at 55. For example, 7 events would
            // give 56, so they give 55.
            if (disk > 0)
            {
                var s = Get(SuspectCategory.Disk, TitleFor(SuspectCategory.Disk));
                s.Confidence += Math.Min(55, disk * 8);
                s.Evidence.Add($"{disk} erro(s) de disco/NTFS nos últimos 90 dias.");
            }
            // Kernel-Power events count only when no bug-check event and no parsed dump exists, so
            // a shutdown that came with a blue screen is not also blamed on power. Each adds 10,
            // capped at 50.
            if (desligamentosAbruptos > 0 && bsodEvents == 0 && withDump.Count == 0)
            {
                var s = Get(SuspectCategory.CpuPower, TitleFor(SuspectCategory.CpuPower));
                s.Confidence += Math.Min(50, desligamentosAbruptos * 10);
                s.Evidence.Add($"{desligamentosAbruptos} desligamento(s) abrupto(s) sem tela azul — típico de queda de energia, fonte, bateria ou travamento de hardware.");
            }

            // ---- 3) SMART ----
            if (r.Health.SmartOk == false)
            {
                // Only a false value adds points; this is the only rule with a fixed bonus rather
                // than a per-event count.
                var s = Get(SuspectCategory.Disk, TitleFor(SuspectCategory.Disk));
                s.Confidence += 50;
                s.Evidence.Add("SMART do disco indica falha iminente ou já em degradação.");
            }

            // ---- Limita confidence (máx. 95) e ordena ----
            foreach (var s in scores.Values)
            {
                // The cap applies to the sum of all rules. For example, Disk with 55 from events
                // plus 50 from SMART totals 105 and becomes 95.
                s.Confidence = Math.Min(95, s.Confidence);
                // Runs once per suspect after all scoring. Running it again would append the same
                // advice twice, since it only adds.
                AddRecommendations(s);
            }

            // OrderByDescending is a stable sort, so suspects with equal confidence keep the order
            // in which the dictionary enumerates them.
            var list = scores.Values.OrderByDescending(s => s.Confidence).ToList();
            // The list is empty only when no rule fired at all: no parsed dump, no WHEA or disk
            // event, no qualifying Kernel-Power event, and SMART not false.
            if (list.Count == 0)
            {
                // The fallback sets its own evidence and recommendations and does not go through
                // AddRecommendations.
                list.Add(new Suspect
                {
                    Category = SuspectCategory.Unknown,
                    Title = "Nenhuma causa clara encontrada",
                    Confidence = 0,
                    Evidence = { withDump.Count == 0 ? "Não há dumps de tela azul para analisar." : "Dumps analisados, mas sem padrão claro." },
                    Recommendations = {
                        "Execute os testes de estresse na aba 'Testes de Hardware' para provocar a falha.",
                        "Verifique temperaturas com HWiNFO/HWiMonitor e limpe poeira.",
                        "Atualize drivers de vídeo, chipset e armazenamento pelo site do fabricante."
                    }
                });
            }
            return list;
        }

        /// <summary>
        /// Checks the lists in order: exact GPU names, then antivirus fragments, then storage
        /// fragments. For example, "foo.sys" falls through to Drivers.
        /// </summary>
        private static SuspectCategory CategorizeModule(string moduleLower)
        {
            if (GpuDrivers.Contains(moduleLower)) return SuspectCategory.Gpu;
            if (AntivirusDrivers.Any(a => moduleLower.Contains(a))) return SuspectCategory.Antivirus;
            if (StorageDrivers.Any(s => moduleLower.Contains(s))) return SuspectCategory.Disk;
            // A module that does not end in ".sys", such as a .dll or .exe, becomes Unknown.
            return moduleLower.EndsWith(".sys") ? SuspectCategory.Drivers : SuspectCategory.Unknown;
        }

        /// <summary>
        /// Unknown and any category not listed get the generic title.
        /// </summary>
        private static string TitleFor(SuspectCategory c) => c switch
        {
            SuspectCategory.Memory => "Memória RAM (defeito ou instabilidade)",
            SuspectCategory.Drivers => "Driver corrompido ou incompatível",
            SuspectCategory.Gpu => "Placa de vídeo / driver de vídeo",
            SuspectCategory.Disk => "Disco/SSD com defeito ou lento",
            SuspectCategory.CpuPower => "Fonte, energia ou CPU superaquecendo",
            SuspectCategory.WindowsCorruption => "Arquivos do Windows corrompidos",
            SuspectCategory.Thermal => "Superaquecimento",
            SuspectCategory.Antivirus => "Antivírus de terceiros",
            _ => "Causa indeterminada",
        };

        /// <summary>
        /// Appends advice chosen by category and never clears the existing list.
        /// </summary>
        private static void AddRecommendations(Suspect s)
        {
            switch (s.Category)
            {
                case SuspectCategory.Memory:
                    s.Recommendations.Add("Execute 'Teste de memória' na aba Testes de Hardware.");
                    s.Recommendations.Add("Para teste definitivo, use o MemTest86+ em pendrive bootável por 4+ passes.");
                    s.Recommendations.Add("Se houver 2+ pentes, teste um de cada vez.");
                    s.Recommendations.Add("Desative XMP/EXPO na BIOS temporariamente para verificar estabilidade.");
                    break;
                case SuspectCategory.Drivers:
                    s.Recommendations.Add("Atualize drivers de vídeo, chipset, rede e armazenamento pelo site do fabricante.");
                    s.Recommendations.Add("Se o problema começou após atualização de driver, reverta no Gerenciador de Dispositivos.");
                    s.Recommendations.Add("Use 'Verificador de drivers' (verifier.exe) em modo padrão para identificar o culpado — gera BSOD intencional com nome do driver.");
                    break;
                case SuspectCategory.Gpu:
                    s.Recommendations.Add("Reinstale o driver de vídeo usando DDU em modo de segurança.");
                    s.Recommendations.Add("Verifique temperatura da GPU durante jogos/uso pesado (HWiNFO).");
                    s.Recommendations.Add("Se há overclock na GPU, remova-o.");
                    break;
                case SuspectCategory.Disk:
                    s.Recommendations.Add("Execute 'Verificar discos' na aba Testes de Hardware (SMART + chkdsk).");
                    s.Recommendations.Add("Faça backup imediato dos dados importantes.");
                    s.Recommendations.Add("Atualize o firmware do SSD pelo site do fabricante.");
                    s.Recommendations.Add("Execute 'chkdsk /f /r' no prompt como administrador.");
                    break;
                case SuspectCategory.CpuPower:
                    s.Recommendations.Add("Verifique temperaturas com HWiNFO — CPU acima de 90°C é problema.");
                    s.Recommendations.Add("Teste a fonte com OCCT ou leve a um técnico.");
                    s.Recommendations.Add("Se usa notebook, verifique a bateria e o carregador.");
                    s.Recommendations.Add("Desligue a energia, segure o botão power 30s, e religue.");
                    break;
                case SuspectCategory.WindowsCorruption:
                    s.Recommendations.Add("Execute 'Reparar Windows' na aba Testes de Hardware (SFC + DISM).");
                    s.Recommendations.Add("Se persistir, considere reinstalação limpa do Windows.");
                    break;
                case SuspectCategory.Thermal:
                    s.Recommendations.Add("Limpe coolers e verifique pasta térmica.");
                    s.Recommendations.Add("Monitore temperaturas com HWiNFO durante uso.");
                    break;
                case SuspectCategory.Antivirus:
                    s.Recommendations.Add("Desinstale o antivírus de terceiros e teste com o Windows Defender.");
                    s.Recommendations.Add("Reinstale a versão mais recente do antivírus após confirmar estabilidade.");
                    break;
                // Covers Unknown and any category without its own case.
                default:
                    s.Recommendations.Add("Analise os dumps com WinDbg Preview para identificação precisa.");
                    break;
            }
        }
    }
}
