/*
 * Drives the real main window on the UI thread through the Ui helpers. Buttons are hit, dialogs
 * are answered in the order they open by the functions passed to Ui.Answer, and private fields are
 * read by name to see status, detail, cards and report. OpenMainForm is an xUnit class fixture, so
 * one window and its first diagnosis, for order OS-9, are shared by every test in MainFormTests.
 * Later tests change that window's state. The manual tests at the end open each hardware check and
 * answer its dialog.
 */
using System.Drawing;
using System.Text.Json.Nodes;

namespace DiagPC.Tests;

/// <summary>The main window as a technician uses it: it opens, runs one quick diagnosis, and stays open for the jobs below.</summary>
public class OpenMainForm : IDisposable
{
    public readonly MainForm Form;
    public string Status = "", Detail = "";
    public List<string> Cards = new();

    /// <summary>
    /// Built once, on the UI thread. Unfinished reports are removed and the session is logged out
    /// first, so no resume question comes up and the run starts logged out.
    /// </summary>
    public OpenMainForm()
    {
        MainForm? form = null;
        Ui.On(() =>
        {
            MainFormTests.NoInterruptedRun();
            DiagPcApi.Logout();
            form = new MainForm();
            form.Show();
            Ui.Wait(1000);
            // The first dialog gets the order number typed in and confirmed; the second is
            // answered No.
            using (Ui.Answer(os => { os.Find<TextBox>("").Text = "OS-9"; return os.Press("Confirmar"); }, mode => mode.Press("No")))
            {
                form.Find<Button>("DIAGNÓSTICO").Hit();
                // Waiting first for the running flag to turn on keeps the second wait from passing
                // before the run has even begun.
                Ui.Pump(() => form.Private<bool>("_diagRunning"), 10_000);
                Ui.Pump(() => !form.Private<bool>("_diagRunning"));
            }
            Ui.Wait(300);
            // These values are copied now because later tests rerun the diagnosis on the same
            // window and change them.
            Status = form.Private<Label>("_lblStatus").Text;
            Detail = form.Private<RichTextBox>("_txtDetail").Text;
            Cards = form.Private<Dictionary<string, StepCard>>("_cards").Values.Select(c => c.Private<Label>("_grade").Text).ToList();
        });
        Form = form!;
    }

    public void Dispose() => Ui.On(Form.Close);
}

public class MainFormTests(OpenMainForm app) : IClassFixture<OpenMainForm>
{
    /// <summary>
    /// The fixture's window, shared with every other test in the class.
    /// </summary>
    readonly MainForm form = app.Form;
    string Detail => form.Private<RichTextBox>("_txtDetail").Text;
    string Status => form.Private<Label>("_lblStatus").Text;
    DiagnosisReport Report => form.Private<DiagnosisReport>("_report");
    string Card(string step) => form.Private<Dictionary<string, StepCard>>("_cards")[step].Private<Label>("_grade").Text;
    /// <summary>
    /// Reads a file that the fake machine wrote into the TestHost state folder.
    /// </summary>
    static string State(string name) => File.ReadAllText(Path.Combine(TestHost.State, name));

    /// <summary>Leaves no run "EM ANDAMENTO" behind (the newest report decides).</summary>
    public static void NoInterruptedRun()
    {
        while (ReportWriter.FindInterruptedReport() is { } f) File.Delete(f);
    }

    /// <summary>
    /// Uses the same two-phase wait as the fixture: first for the run to start, within 10 s, then
    /// for it to end.
    /// </summary>
    void RunDiagnosis(params Func<Form, bool>[] dialogs)
    {
        using (Ui.Answer(dialogs))
        {
            form.Find<Button>("DIAGNÓSTICO").Hit();
            Ui.Pump(() => form.Private<bool>("_diagRunning"), 10_000);
            Ui.Pump(() => !form.Private<bool>("_diagRunning"));
        }
    }

    [Fact]
    public void Diagnosis_grades_every_card_shows_the_verdict_and_the_step_detail()
    {
        Ui.On(() =>
        {
            Assert.StartsWith("Diagnóstico concluído", app.Status);
            // The fixture's run must have graded all 23 cards, leaving none waiting.
            Assert.Equal(23, app.Cards.Count);
            Assert.DoesNotContain("aguardando", app.Cards);
            Assert.StartsWith("NOTA GERAL DO EQUIPAMENTO:", app.Detail);
            Assert.Contains("OS #OS-9", app.Detail);
            // The last report the server stored for order OS-9 must be marked concluido.
            var sync = TestHost.Server()["reports"]!.AsObject().Select(r => r.Value!).Last(r => (string)r["pedido"]! == "OS-9");
            Assert.Equal("concluido", (string)sync["status"]!);

            // Clicking a card's panel puts that step's detail into the detail box.
            form.Private<Dictionary<string, StepCard>>("_cards")["Telas azuis (BSOD)"].Panel.Hit();
            Assert.StartsWith("Telas azuis (BSOD)", Detail);
            Assert.Contains("Nenhuma tela azul registrada", Detail);
        });
    }

    [Fact]
    public void Opening_restores_the_last_result_or_warns_of_an_interrupted_run_and_shows_temperatures()
    {
        Ui.On(() =>
        {
            NoInterruptedRun();
            // Faked before opening, so the new window's temperature strip has a CPU reading of 71
            // °C to show.
            TestHost.Sensor("hwmon0", "k10temp", 1, "Tctl", 71000);
            // The last saved report, left by an earlier run, is what the new window must restore
            // card by card.
            var last = ReportWriter.LoadLastReport()!.Value.report;
            var opened = new MainForm();
            try
            {
                opened.Show();
                Ui.Pump(() => opened.Private<Label>("_lblTempStrip").Text != "", 10_000);
                Assert.Equal("🌡 CPU 71°", opened.Private<Label>("_lblTempStrip").Text);
                Assert.Contains(opened.Private<FlowLayoutPanel>("_tempPanel").All(), c => c.Name == "temp" && c.Text.StartsWith("71"));
                Assert.StartsWith("ÚLTIMO RESULTADO", opened.Private<RichTextBox>("_txtDetail").Text);
                var cards = opened.Private<Dictionary<string, StepCard>>("_cards");
                Assert.All(last.Steps.Where(st => cards.ContainsKey(st.StepName)),
                    st => Assert.Equal(FullDiagnosticRunner.GradeName(st.Grade), cards[st.StepName].Private<Label>("_grade").Text));
            }
            finally { opened.Close(); TestHost.NoFakeSensors(); }

            // A faked unfinished run makes the next window open with the interruption warning,
            // naming the step where it stopped.
            TestHost.InterruptedRun();
            opened = new MainForm();
            try
            {
                opened.Show();
                Ui.Wait(500);
                Assert.StartsWith("⚠ DIAGNÓSTICO ANTERIOR INTERROMPIDO", opened.Private<RichTextBox>("_txtDetail").Text);
                Assert.Contains("'2/12 — Eventos críticos do Windows (90 dias)'", opened.Private<RichTextBox>("_txtDetail").Text);
            }
            finally { opened.Close(); NoInterruptedRun(); }
        });
    }

    [Fact]
    public void Interrupted_run_is_offered_and_resumed_with_the_stuck_step_blamed()
    {
        Ui.On(() =>
        {
            TestHost.InterruptedRun();
            // Answering Yes to resume reruns the diagnosis. The step the earlier run was stuck on
            // is graded CRÍTICO, and the unfinished report is gone afterwards.
            RunDiagnosis(resume => resume.Press("Yes"));
            Assert.Equal("CRÍTICO", Card("Histórico de falhas (Event Viewer)"));
            Assert.Equal("BOM", Card("Saúde dos discos (SMART)"));
            Assert.Null(ReportWriter.FindInterruptedReport());
            // The earlier run graded the events ÓTIMO: the comparison with it tells what got worse.
            Assert.Contains("Histórico de falhas (Event Viewer): ÓTIMO → CRÍTICO", form.Private<RichTextBox>("_txtLive").Text);
        });
    }

    [Fact]
    public async Task Stop_cancels_the_running_diagnosis()
    {
        Ui.On(() =>
        {
            NoInterruptedRun();
            // Clearing the order field makes the run ask for an order, and the first dialog skips
            // it.
            form.Private<TextBox>("_txtPedido").Text = "";
            using (Ui.Answer(os => os.Press("Pular"), mode => mode.Press("No")))
            {
                form.Find<Button>("DIAGNÓSTICO").Hit();
                Ui.Pump(() => form.Private<bool>("_diagRunning"), 10_000);
                // Stop is pressed as soon as the run starts, so the report is saved as partial
                // with the cancel marker.
                form.Find<Button>("Parar").Hit();
                Ui.Pump(() => !form.Private<bool>("_diagRunning"));
            }
            Assert.StartsWith("Diagnóstico PARCIAL", Status);
            Assert.Contains("[CANCELADO PELO USUÁRIO]", File.ReadAllText(form.Private<string>("_lastReportPath")));

            // Pressed during the CPU stress (a sensor lets it run), no later step starts.
            TestHost.Sensor("hwmon0", "k10temp", 1, "Tctl", 60000);
            try
            {
                using (Ui.Answer(os => os.Press("Pular"), mode => mode.Press("Yes")))
                {
                    form.Find<Button>("DIAGNÓSTICO").Hit();
                    Ui.Pump(() => Status.StartsWith("CPU sob estresse"));
                    form.Find<Button>("Parar").Hit();
                    Ui.Pump(() => !form.Private<bool>("_diagRunning"));
                }
            }
            finally { TestHost.NoFakeSensors(); }
            Assert.StartsWith("Diagnóstico PARCIAL", Status);
            Assert.Equal("aguardando", Card("Estresse de GPU"));
        });

        // A RAM test stopped half-way is not graded as passed.
        var ram = TestHost.Context();
        // The token is already cancelled before the call, so the RAM test throws and adds no step.
        ram.ct = new CancellationToken(true);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(ram.RunRamTestAsync);
        Assert.Empty(ram.r.Steps);
    }

    [Fact]
    public void Fixes_run_from_the_header_and_grade_their_card()
    {
        Ui.On(() =>
        {
            using (Ui.Answer(confirm => confirm.Press("Yes"), done => done.Press("OK")))
            {
                form.Find<Button>("CORREÇÃO").Hit();
                // Waits until the run flag is off and the report holds the fixes step with SFC in
                // its summary.
                Ui.Pump(() => !form.Private<bool>("_diagRunning") && Report.Steps.Any(s => s.StepName == "Correções automáticas" && s.Summary.Contains("SFC")));
            }
            Assert.Equal("BOM", Card("Correções automáticas"));
        });
    }

    [Fact]
    public void Report_opens_the_html()
    {
        Ui.On(() =>
        {
            form.Find<Button>("Relatório").Hit();
            // The fake shell records each opened path in opened.log, and the last line must be the
            // HTML report.
            Ui.Pump(() => File.Exists(Path.Combine(TestHost.State, "opened.log")), 10_000);
            Assert.EndsWith(".html", State("opened.log").Trim().Split('\n').Last());
        });
    }

    [Fact]
    public void WhatsApp_summary_goes_to_the_number_typed()
    {
        Ui.On(() =>
        {
            using (Ui.Answer(dlg => { dlg.Find<TextBox>("").Text = "(27) 99999-0000"; return dlg.Press("Enviar"); }, sent => sent.Press("OK")))
            {
                form.Find<Button>("WhatsApp").Hit();
            }
            // The newest WhatsApp message in the fake server's outbox must carry the typed number
            // and the overall grade text.
            var msg = TestHost.Server()["outbox"]!.AsArray().Last(m => (string)m!["tipo"]! == "whatsapp")!;
            Assert.Equal("(27) 99999-0000", (string)msg["destino"]!);
            Assert.Contains("Nota geral", (string)msg["texto"]!);
        });
    }

    [Fact]
    public void AI_analysis_shows_the_server_answer()
    {
        Ui.On(() =>
        {
            string? title = null, text = null;
            // The handler records the dialog's title and the text of its Etapas box, then closes
            // it.
            using (Ui.Answer(dlg => { title = dlg.Text; text = dlg.Find<TextBox>("Etapas").Text; dlg.Close(); return true; }))
            {
                form.Find<Button>("IA").Hit();
                // The answer comes back from the server, so the wait allows up to 30 s.
                Ui.Pump(() => text != null, 30_000);
            }
            Assert.Equal("Análise IA — via stand-in local", title);
            Assert.StartsWith("Etapas avaliadas:", text);
        });
    }

    [Fact]
    public void Apps_window_lists_the_catalogue_and_opens_the_driver_rollback()
    {
        Ui.On(() =>
        {
            form.Find<Button>("Apps").Hit();
            var apps = form.Private<AppsInstallerForm>("_appsForm");
            Assert.True(apps.Visible);
            // The list must show one row per catalogue entry.
            Assert.Equal(ProgramInstaller.Catalogo.Count, apps.All().OfType<ListView>().Single().Items.Count);
            int rows = -1;
            // The rollback dialog is answered by counting its rows and closing it; the count must
            // match the recorded driver installs.
            using (Ui.Answer(dlg => { rows = dlg.All().OfType<ListView>().Single().Items.Count; dlg.Close(); return true; }))
            {
                apps.Find<Button>("↩").Hit();
            }
            Assert.Equal(DriverRollback.ListEntries().Count, rows);
            apps.Close();
        });
    }

    [Fact]
    public void Sign_in_sign_out_and_an_expired_token()
    {
        Ui.On(() =>
        {
            var conta = form.Find<Button>("Entrar");
            // A random suffix gives a contact that no earlier run has registered.
            var contato = "balcao" + Guid.NewGuid().ToString("N")[..5];
            using (Ui.Answer(login =>
            {
                var boxes = login.All().OfType<TextBox>().ToList();
                // The first box takes the contact and the second the PIN; the check box is ticked
                // before registering.
                boxes[0].Text = contato; boxes[1].Text = "2468";
                login.All().OfType<CheckBox>().Single().Checked = true;
                return login.Press("Cadastrar");
            }))
            {
                conta.Hit();
                // A successful sign-in shows up as the contact in the window title.
                Ui.Pump(() => form.Text.Contains(contato), 15_000);
            }
            Assert.Equal("Sair", conta.Text);
            using (Ui.Answer(ask => ask.Press("Yes"))) conta.Hit();
            Assert.Equal("Entrar", conta.Text);
            Assert.Null(DiagPcApi.SavedToken);

            // With a token the server does not know, refreshing the balance must discard it and
            // fall back to the free-use title.
            DiagPcApi.SaveToken("token-de-um-cadastro-apagado");
            // The method is private, so it is invoked by reflection, and the returned task is
            // pumped until it completes.
            var refresh = (Task)form.GetType().GetMethod("RefreshBalanceAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(form, null)!;
            Ui.Pump(() => refresh.IsCompleted, 15_000);
            Assert.Null(DiagPcApi.SavedToken);
            Assert.EndsWith("100% gratuito (diagnóstico + correção)", form.Text);
        });
    }

    [Fact]
    public void Daily_schedule_from_the_footer()
    {
        Ui.On(() =>
        {
            string? result = null;
            // The second dialog's result is taken from a label mentioning Agendado, or from its
            // title if no label does.
            using (Ui.Answer(ask => ask.Press("Yes"), done => { result = done.All().OfType<Label>().FirstOrDefault(l => l.Text.Contains("Agendado"))?.Text ?? done.Text; return done.Press("OK"); }))
            {
                form.Find<Label>("⏰").Hit();
                Ui.Pump(() => result != null, 15_000);
            }
            // The fake scheduler stores the task under tasks/DiagPC, and its command must run the
            // program with --auto.
            Assert.Contains("--auto", State("tasks/DiagPC"));
        });
    }

    [Fact]
    public void Client_mode_mirrors_the_cards()
    {
        Ui.On(() =>
        {
            form.Find<Label>("👁").Hit();
            var kiosk = form.Private<KioskForm>("_kiosk");
            var tiles = kiosk.Private<FlowLayoutPanel>("_mirrorSteps");
            var card = form.Private<Dictionary<string, StepCard>>("_cards")["Telas azuis (BSOD)"];
            // The tile spans the steps column and shows the card's title and grade in their colours, as the run goes.
            void Mirrored()
            {
                Ui.Wait(800);
                // A card's tile sits at the same index in the mirror as the card has in the steps
                // panel.
                var tile = tiles.Controls[form.Private<FlowLayoutPanel>("_stepsPanel").Controls.GetChildIndex(card.Panel)];
                // The tile spans the mirror's client width, allowing up to 40 px less.
                Assert.InRange(tile.Width, tiles.ClientSize.Width - 40, tiles.ClientSize.Width);
                foreach (var (src, dst) in card.Panel.Controls.Cast<Control>().Zip(tile.Controls.Cast<Control>(), (a, b) => (a, b)))
                {
                    Assert.Equal((src.Text, src.ForeColor, src.BackColor), (dst.Text, dst.ForeColor, dst.BackColor));
                    // Children docked to fill take their width from the tile, so only the others
                    // must match the card exactly.
                    if (src.Dock != DockStyle.Fill) Assert.Equal(src.Width, dst.Width);
                }
            }
            Assert.True(kiosk.Visible);
            kiosk.Size = new Size(1280, 1024);      // what maximizing does with a window manager (Xvfb has none)
            Mirrored();
            // Mirroring is checked after the resize, again after the card is reset, and again
            // after its result is set back.
            card.Reset();
            Mirrored();
            card.SetResult(Report.Step("Telas azuis (BSOD)"));
            Mirrored();
            kiosk.Close();
        });
    }

    [Fact]
    public void Sync_failure_shows_in_the_footer()
    {
        Ui.On(() =>
        {
            // MarcaSync is private and static. Each failed call adds to the count shown in the
            // footer, so two calls show ×2.
            var mark = typeof(DiagPcApi).GetMethod("MarcaSync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
            mark.Invoke(null, new object[] { false, "Servidor recusou o relatório: teste" });
            mark.Invoke(null, new object[] { false, "Servidor recusou o relatório: teste" });
            var label = form.Private<Label>("_lblSync");
            Assert.Equal("⚠ sync falhou ×2", label.Text.Trim());
            string? shown = null;
            using (Ui.Answer(box => { shown = string.Join(" ", box.All().Select(c => c.Text)) + box.Text; return box.Press("OK"); })) label.Hit();
            Assert.Contains("Sync de relatórios", shown);
            // A successful sync clears the footer label.
            mark.Invoke(null, new object[] { true, "" });
            Assert.Equal("", label.Text);
        });
    }

    [Fact]
    public void Update_found_by_the_periodic_check_waits_for_the_running_diagnosis()
    {
        Ui.On(() =>
        {
            var timer = form.Private<System.Windows.Forms.Timer>("_updateTimer");
            Assert.True(timer.Enabled);
            Assert.Equal(30 * 60 * 1000, timer.Interval);
            // Writing the file named by this variable is what makes the check find an update here.
            var file = Environment.GetEnvironmentVariable("DIAGPC_UPDATE_FILE")!;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "x");
            var running = form.GetType().GetField("_diagRunning", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            var pending = form.GetType().GetField("_updatePendenteUrl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            // With a diagnosis marked as running, the tick must leave the download URL stored as
            // pending.
            running.SetValue(form, true);
            try
            {
                form.GetType().GetMethod("OnUpdateTick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(form, new object?[] { timer, EventArgs.Empty });
                Ui.Pump(() => pending.GetValue(form) != null, 15_000);
                Assert.EndsWith("/updates/DiagPC.exe", (string)pending.GetValue(form)!);
            }
            finally { running.SetValue(form, false); pending.SetValue(form, null); File.Delete(file); }
        });
    }

    // ===== manual tests =====

    void Manual(string button, params Func<Form, bool>[] dialogs)
    {
        // Dialogs are answered in the order they open while the button's click runs.
        using (Ui.Answer(dialogs)) form.Find<Button>(button).Hit();
    }

    [Fact]
    public void Keyboard_test_lights_each_side_of_the_modifiers()
    {
        Ui.On(() => Manual("⌨", kb =>
        {
            // Nine keys are sent: both sides of Shift, Ctrl and Alt, plus Space, Enter and Tab.
            // That is why the count shows 9 of 71.
            Ui.Xdo(kb, "key Shift_L Shift_R Control_L Control_R Alt_L Alt_R space Return Tab");
            Ui.Wait(500);
            Assert.True(kb.Visible);                                    // Space and Enter did not close it
            Assert.StartsWith("9/71 teclas testadas", kb.Private<Label>("_lblCount").Text);
            var chips = kb.Private<Dictionary<Keys, Label>>("_chips");
            // Each pressed key's chip must take the same colour; Space is not among the keys
            // checked.
            Assert.All(new[] { Keys.LShiftKey, Keys.RShiftKey, Keys.LControlKey, Keys.RControlKey, Keys.LMenu, Keys.RMenu, Keys.Enter, Keys.Tab },
                k => Assert.Equal(Color.FromArgb(46, 160, 67), chips[k].BackColor));
            return kb.Press("Concluir teste");
        }));
    }

    [Fact]
    public void Mouse_test_passes_with_buttons_wheel_and_movement()
    {
        Ui.On(() => Manual("🖱", mouse =>
        {
            var area = mouse.All().OfType<Panel>().First(p => p.BackColor == Color.White);
            // Left, right and middle clicks, one wheel step and a small move are sent to the white
            // test area.
            Ui.Xdo(area, "click 1 click 3 click 2 click 4 mousemove_relative 8 8");
            Ui.Wait(500);
            Assert.Contains(mouse.All().OfType<Label>(), l => l.Text.EndsWith("Mouse OK!"));
            return mouse.Press("Concluir teste");
        }));
    }

    [Fact]
    public void Sound_test_records_the_answer()
    {
        Ui.On(() =>
        {
            Manual("🔊", heard => heard.Press("Yes"));
            Assert.Contains("Áudio OK", Detail);
        });
    }

    [Fact]
    public void Webcam_test_without_a_camera()
    {
        Ui.On(() =>
        {
            Manual("📷");
            Assert.Equal("Nenhuma webcam detectada pelo sistema.", Detail.Trim());
        });
    }

    [Fact]
    public void Usb_test_counts_the_devices_before_and_after()
    {
        Ui.On(() =>
        {
            Manual("🔌", plug => plug.Press("OK"));
            // Waits for either result mark, since the device count finishes after the dialog
            // closes.
            Ui.Pump(() => Detail.Contains("✗") || Detail.Contains("✓"), 10_000);
            Assert.Contains("Nenhum dispositivo novo detectado", Detail);
        });
    }

    [Fact]
    public void Gpu_vram_test_reports_it_did_not_run()
    {
        Ui.On(() =>
        {
            Manual("🎮", go => go.Press("Yes"));
            // With no video adapter, the test ends with the not-run mark and a failed status.
            Ui.Pump(() => Detail.Contains("✗"), 30_000);
            Assert.Contains("✗ Teste não executado: Nenhum adaptador de vídeo encontrado.", Detail);
            Assert.Equal("Teste de GPU falhou — ver detalhes.", Status);
        });
    }

    [Fact]
    public void Detect_lists_the_peripherals()
    {
        Ui.On(() =>
        {
            Manual("🔍");
            Ui.Pump(() => Detail.Contains("periféricos sem erro") || Detail.Contains("com erro"), 10_000);
            Assert.Contains("Webcam: Nenhuma webcam detectada", Detail);
        });
    }

    [Fact]
    public void Drivers_button_searches_windows_update_and_rescans()
    {
        Ui.On(() =>
        {
            Manual("⬇");
            // The search can take a long time, so the wait allows up to 60 s.
            Ui.Pump(() => Detail.Contains("Scan complete."), 60_000);
            Assert.Contains("Windows Update", Detail);
        });
    }

    [Fact]
    public void Free_ram_reports_what_was_returned()
    {
        Ui.On(() =>
        {
            Manual("🧠");
            Ui.Pump(() => Status.StartsWith("RAM liberada"), 30_000);
            // The status must state the freed amount as a whole number of MB.
            Assert.Matches(@"^RAM liberada: ~\d+ MB devolvidos ao sistema\.$", Status);
        });
    }
}
