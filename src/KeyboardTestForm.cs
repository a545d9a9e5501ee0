/*
 * Shows an on-screen keyboard of label chips and lights each chip when its key arrives, counting
 * progress against the fixed Expected list. Key input reaches OnKey from two places: the form's
 * KeyDown, which KeyPreview lets the form see before the focused button, and ProcessDialogKey for
 * Enter, Tab and the arrows. ProcessKeyEventArgs saves the raw lParam of each key message before
 * KeyDown fires, so OnKey can tell left from right Shift, Ctrl and Alt. OnKey also keeps
 * timestamps for each key and flags a key as suspect when its presses come in a tight burst, then
 * UpdateCount refreshes the progress line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DiagPC;

public class KeyboardTestForm : Form
{
    /// <summary>
    /// Keys seen at least once, after left/right resolution; UpdateCount checks Expected against
    /// this set.
    /// </summary>
    private readonly HashSet<Keys> _pressed = new();
    /// <summary>
    /// Filled by PlaceKey; a key pressed without a chip is still recorded in _pressed but changes
    /// no color.
    /// </summary>
    private readonly Dictionary<Keys, Label> _chips = new();
    /// <summary>
    /// Timestamps are only ever appended; the time window is applied when they are read in OnKey.
    /// </summary>
    private readonly Dictionary<Keys, List<long>> _keyTimes = new();   // timestamps de cada tecla
    /// <summary>
    /// Once a key enters this set it stays, so its chip is painted orange instead of green on every
    /// later press.
    /// </summary>
    private readonly HashSet<Keys> _suspects = new();                   // teclas com comportamento suspeito
    private readonly Label _lblLast, _lblCount, _lblStuck;
    /// <summary>
    /// Bits 16–23 hold the key code and bit 24 the extended flag, as read in OnKey.
    /// </summary>
    private long _lParam;   // do último WM_KEYDOWN: o código da tecla diz o lado de Shift/Ctrl/Alt

    // Apenas as teclas que podem ser detectadas via WM_KEYDOWN do formulário
    private static readonly Keys[] Expected =
    [
        Keys.D1,Keys.D2,Keys.D3,Keys.D4,Keys.D5,Keys.D6,Keys.D7,Keys.D8,Keys.D9,Keys.D0,Keys.OemMinus,Keys.Oemplus,Keys.Back,Keys.OemQuotes,
        Keys.Tab,Keys.Q,Keys.W,Keys.E,Keys.R,Keys.T,Keys.Y,Keys.U,Keys.I,Keys.O,Keys.P,Keys.OemOpenBrackets,Keys.OemCloseBrackets,
        Keys.CapsLock,Keys.A,Keys.S,Keys.D,Keys.F,Keys.G,Keys.H,Keys.J,Keys.K,Keys.L,Keys.Oem1,Keys.Oem7,Keys.Enter,
        Keys.LShiftKey,Keys.Z,Keys.X,Keys.C,Keys.V,Keys.B,Keys.N,Keys.M,Keys.Oemcomma,Keys.OemPeriod,Keys.OemQuestion,Keys.RShiftKey,
        Keys.LControlKey,Keys.LWin,Keys.LMenu,Keys.Space,Keys.RMenu,Keys.RControlKey,
        Keys.Escape,Keys.F1,Keys.F2,Keys.F3,Keys.F4,Keys.F5,Keys.F6,Keys.F7,Keys.F8,Keys.F9,Keys.F10,Keys.F11,Keys.F12
    ];

    public KeyboardTestForm()
    {
        Text = "Teste de Teclado — pressione cada tecla";
        Width = 880; Height = 470; StartPosition = FormStartPosition.CenterScreen;
        // Makes the form's KeyDown run before the focused control, the Concluir button, gets the
        // key.
        KeyPreview = true;
        BackColor = Color.FromArgb(245, 246, 248);
        Font = new Font("Segoe UI", 9f);

        _lblLast = new Label { Dock = DockStyle.Top, Height = 56, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 20f, FontStyle.Bold), Text = "Pressione uma tecla..." };
        _lblCount = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray };
        _lblStuck = new Label { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(178, 34, 34), Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Text = "" };

        // --- Visual tradicional de teclado (ABNT2 compacto) ---
        var kb = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(52, 54, 58), Padding = new Padding(12, 10, 12, 10) };
        // ku is the pixel width of one key unit, and every width in rows is a multiple of it; gap
        // is trimmed from each chip so that neighbors don't touch.
        const float ku = 34f, gap = 3f;

        // Each row holds its pixel height and a set of (legend, key, width in units) entries; the
        // first row builds F1–F12 by offsetting from Keys.F1, which works because the function-key
        // values are consecutive.
        var rows = new List<(float h, (string label, Keys key, float w)[] keys)>
        {
            (24f, new[] { ("Esc", Keys.Escape, 1.2f) }.Concat(Enumerable.Range(1,12).Select(i => ($"F{i}", Keys.F1 + i - 1, 1f))).ToArray()),
            (32f, new[] { ("§",Keys.Oemtilde,1f),("1",Keys.D1,1f),("2",Keys.D2,1f),("3",Keys.D3,1f),("4",Keys.D4,1f),("5",Keys.D5,1f),("6",Keys.D6,1f),("7",Keys.D7,1f),("8",Keys.D8,1f),("9",Keys.D9,1f),("0",Keys.D0,1f),("-",Keys.OemMinus,1f),("=",Keys.Oemplus,1f),("Backspace",Keys.Back,2.2f) }),
            (32f, new[] { ("Tab",Keys.Tab,1.5f),("Q",Keys.Q,1f),("W",Keys.W,1f),("E",Keys.E,1f),("R",Keys.R,1f),("T",Keys.T,1f),("Y",Keys.Y,1f),("U",Keys.U,1f),("I",Keys.I,1f),("O",Keys.O,1f),("P",Keys.P,1f),("[",Keys.OemOpenBrackets,1f),("]",Keys.OemCloseBrackets,1f) }),
            (32f, new[] { ("Caps",Keys.CapsLock,1.8f),("A",Keys.A,1f),("S",Keys.S,1f),("D",Keys.D,1f),("F",Keys.F,1f),("G",Keys.G,1f),("H",Keys.H,1f),("J",Keys.J,1f),("K",Keys.K,1f),("L",Keys.L,1f),("ç",Keys.Oem1,1f),("´",Keys.Oem7,1f),("Enter",Keys.Enter,2.2f) }),
            (32f, new[] { ("Shift",Keys.LShiftKey,2.3f),("Z",Keys.Z,1f),("X",Keys.X,1f),("C",Keys.C,1f),("V",Keys.V,1f),("B",Keys.B,1f),("N",Keys.N,1f),("M",Keys.M,1f),(",",Keys.Oemcomma,1f),(".",Keys.OemPeriod,1f),("/",Keys.OemQuestion,1f),("Shift",Keys.RShiftKey,2.7f) }),
            (34f, new[] { ("Ctrl",Keys.LControlKey,1.3f),("Win",Keys.LWin,1.2f),("Alt",Keys.LMenu,1.4f),("Espaço",Keys.Space,6.5f),("Alt",Keys.RMenu,1.4f),("Ctrl",Keys.RControlKey,1.3f) }),
        };
        // Rows stack down from 10 with 6 pixels between them: 10, then 40 after the 24-high F row,
        // then 78, 116, 154 and 192; the nav and arrow blocks reuse these y values to line up with
        // rows.
        float ytop = 10;
        foreach (var (h, keys) in rows)
        {
            float x = 12;
            foreach (var (label, key, w) in keys)
            {
                PlaceKey(kb, label, key, x, ytop, w * ku, h, gap);
                // E.g. Esc is 1.2 × 34 = 40.8 wide, so F1 starts at 12 + 40.8 + 3 = 55.8.
                x += w * ku + gap;
            }
            ytop += h + 6;
        }
        // navegação (ins/home/pgup, del/end/pgdn, setas) à direita
        float navX = 576.4f;
        // The number row ends at 12 + 15.2 units × 34 + 14 gaps × 3 = 570.8, so this block sits
        // just to its right; y 40 and 78 match the number and Q rows.
        PlaceKey(kb, "Ins", Keys.Insert, navX, 40, ku, 32, gap);
        PlaceKey(kb, "Home", Keys.Home, navX + ku + gap, 40, ku, 32, gap);
        PlaceKey(kb, "PgUp", Keys.PageUp, navX + ku + ku + gap*2, 40, ku, 32, gap);
        PlaceKey(kb, "Del", Keys.Delete, navX, 78, ku, 32, gap);
        PlaceKey(kb, "End", Keys.End, navX + ku + gap, 78, ku, 32, gap);
        PlaceKey(kb, "PgDn", Keys.PageDown, navX + ku + ku + gap*2, 78, ku, 32, gap);

        // --- Setas (refinado em baixo, alinhado à direita) ---
        float arrX = navX + ku * 3 + gap * 3 + 10;
        // arrX works out to 576.4 + 102 + 9 + 10 = 697.4; ↑ lines up with the Caps row at 116, and
        // the other three arrows with the Shift row at 116 + 32 + 6 = 154.
        float arrY = 116;
        int ah = 32;
        float arrR = arrY + ah + 6;
        PlaceKey(kb, "↑", Keys.Up, arrX + ku + gap, arrY, ku, ah, gap);
        PlaceKey(kb, "←", Keys.Left, arrX, arrR, ku, 34, gap);
        PlaceKey(kb, "↓", Keys.Down, arrX + ku + gap, arrR, ku, 34, gap);
        PlaceKey(kb, "→", Keys.Right, arrX + ku + ku + gap*2, arrR, ku, 34, gap);
        // --- Concluir (botão fora do teclado, na parte inferior) ---
        var done = new Button { Text = "Concluir teste", Dock = DockStyle.Bottom, Height = 44 };
        done.Click += (_, _) => Close();

        // Docked controls are laid out from the last added inward, so the Fill panel added first
        // gets only the space left over; _lblLast, added last, sits highest, with _lblCount and
        // then _lblStuck under it.
        Controls.Add(kb);
        Controls.Add(done);
        Controls.Add(_lblStuck);
        Controls.Add(_lblCount);
        Controls.Add(_lblLast);
        KeyDown += OnKey;
        // Sem isto o Espaço "clica" o Concluir (no KeyUp) e fecha o teste no meio.
        KeyUp += (_, e) => e.Handled = e.KeyCode == Keys.Space;
        // Writes the starting count before any key is pressed, since otherwise only OnKey calls
        // UpdateCount.
        UpdateCount();
    }

    // Enter, Tab e as setas são teclas de diálogo: não chegam ao KeyDown (Enter "clicaria" o
    // Concluir com foco; Tab e setas mudariam o foco). Aqui contam como teclas testadas.
    protected override bool ProcessDialogKey(Keys keyData)
    {
        // Masking with Keys.KeyCode drops modifier bits, so Shift+Tab or Ctrl+Enter is still
        // caught here.
        if ((keyData & Keys.KeyCode) is not (Keys.Enter or Keys.Tab or Keys.Up or Keys.Down or Keys.Left or Keys.Right))
            return base.ProcessDialogKey(keyData);
        // These keys reach the default arm of OnKey's switch, so the saved lParam plays no part;
        // returning true consumes the key, so focus stays put.
        OnKey(this, new KeyEventArgs(keyData));
        return true;
    }

    protected override bool ProcessKeyEventArgs(ref Message m)
    {
        // Saved before base raises KeyDown, so OnKey reads this same message's lParam; saving it
        // after the base call would hand OnKey the previous key's value.
        _lParam = m.LParam.ToInt64();
        return base.ProcessKeyEventArgs(ref m);
    }

    /// <summary>
    /// Position and size are truncated to int, and the gap is subtracted from width and height,
    /// with width held to at least 10 pixels; legends over four characters, such as Shift, Enter or
    /// Backspace, get a smaller font.
    /// </summary>
    private void PlaceKey(Panel kb, string legend, Keys key, float x, float y, float w, float h, float gap)
    {
        var chip = new Label
        {
            Text = legend, AutoSize = false,
            Bounds = new Rectangle((int)x, (int)y, Math.Max(10, (int)(w - gap)), (int)(h - gap)),
            TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(228, 231, 235),
            ForeColor = Color.FromArgb(35, 37, 40), Font = new Font("Segoe UI", legend.Length > 4 ? 7.5f : 9f), Margin = Padding.Empty
        };
        _chips[key] = chip;
        kb.Controls.Add(chip);
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // KeyDown não diz o lado do modificador; o código da tecla no lParam diz: scan code no
        // Windows (direito = 0x36, ou 0x1D/0x38 com o bit estendido), keycode do X no Mono (62, 105, 108).
        long code = (_lParam >> 16) & 0xFF;
        bool ext = ((_lParam >> 24) & 1) != 0;
        // Only the three generic modifier codes are remapped; every other key passes through
        // unchanged.
        var key = e.KeyCode switch
        {
            Keys.ShiftKey => code is 0x36 or 0x3E ? Keys.RShiftKey : Keys.LShiftKey,
            Keys.ControlKey => code == 0x69 || (code == 0x1D && ext) ? Keys.RControlKey : Keys.LControlKey,
            Keys.Menu => code == 0x6C || (code == 0x38 && ext) ? Keys.RMenu : Keys.LMenu,
            var k => k,
        };
        long now = Environment.TickCount64;
        if (!_keyTimes.TryGetValue(key, out var times)) _keyTimes[key] = times = new List<long>();
        times.Add(now);
        // Only presses from the last 2000 ms count, measured with TickCount64.
        var recent = times.Where(t => now - t < 2000).ToList();

        // Chattering: a mesma tecla "pressionada" em rajada (intervalo < ~60ms repetido)
        if (recent.Count >= 4)
        {
            // Smallest gap between consecutive recent presses; e.g. presses at 0, 500, 540 and
            // 1000 give gaps of 500, 40 and 460, so minGap is 40 and the key is flagged. At least
            // four presses are needed, so a burst of three is never judged.
            long minGap = recent.Skip(1).Select((t, i) => t - recent[i]).Min();
            if (minGap < 60)
            {
                _suspects.Add(key);
                // Holds only the latest suspect's message.
                _lblStuck.Text = $"⚠ Tecla '{FriendlyName(key)}' está enviando comandos muito rápidos ({minGap}ms) — " +
                                 $"provável tecla presa ou chattering. Teste em outro PC ou troque o teclado.";
            }
        }

        _pressed.Add(key);
        _lblLast.Text = FriendlyName(key) ?? "";
        if (_chips.TryGetValue(key, out var chip))
        {
            // Checked after the suspect test, so the press that raises the flag is already painted
            // orange.
            chip.BackColor = _suspects.Contains(key) ? Color.FromArgb(220, 90, 0) : Color.FromArgb(46, 160, 67);
            chip.ForeColor = Color.White;
        }
        UpdateCount();
        e.Handled = true;            // bloqueia comportamento padrão (F-keys, alerta do ENTER)
        // Also keeps the matching KeyPress character from reaching the focused control.
        e.SuppressKeyPress = true;
    }

    private void UpdateCount()
    {
        // Counts Expected entries present in _pressed, so chips outside the list (arrows,
        // Ins/Home/PgUp/Del/End/PgDn, §) light up without moving the count.
        int got = Expected.Count(_pressed.Contains);
        int miss = Expected.Length - got;
        // When nothing is missing, the text switches to the OK message and turns green.
        _lblCount.Text = $"{got}/{Expected.Length} teclas testadas" + (miss > 0 ? $" — faltam {miss}" : " — teclado OK!");
        _lblCount.ForeColor = miss == 0 ? Color.FromArgb(30, 130, 30) : Color.DimGray;
    }

    /// <summary>
    /// Supplies the text for _lblLast and the warning; unlisted keys fall back to the enum name,
    /// e.g. Keys.F5 gives "F5".
    /// </summary>
    private static string? FriendlyName(Keys k) => k switch
    {
        Keys.Oemtilde => "\'", Keys.OemMinus => "-", Keys.Oemplus => "=", Keys.Back => "Backspace",
        Keys.OemOpenBrackets => "[", Keys.OemCloseBrackets => "]", Keys.Oem1 => "ç", Keys.Oemcomma => ",", Keys.OemPeriod => ".",
        Keys.LShiftKey => "Shift Esq", Keys.RShiftKey => "Shift Dir", Keys.LControlKey => "Ctrl Esq", Keys.RControlKey => "Ctrl Dir",
        Keys.LMenu => "Alt Esq", Keys.RMenu => "Alt Dir", Keys.LWin => "Win", Keys.Space => "Espaço", Keys.PageUp => "PgUp",
        Keys.PageDown => "PgDn", Keys.Escape => "Esc", _ => k.ToString()
    };
}
