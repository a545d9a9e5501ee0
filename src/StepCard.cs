/*
 * Builds one clickable checklist row: an icon on the left, a bold title in the middle and a grade
 * badge on the right that starts as "aguardando". SetResult colours the badge from the step's
 * Grade, and Reset returns it to the waiting state. A click anywhere on the row raises OnClick.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DiagPC;

/// <summary>Linha do checklist com indicador de conceito (Ótimo/Bom/Alerta/Ruim/Crítico).</summary>
public class StepCard
{
    public Panel Panel { get; }
    private readonly Label _grade;
    private readonly Label _icon;
    private StepResult? _result;

    public StepCard(string icon, string title)
    {
        Panel = new Panel { Width = 352, Height = 52, Margin = new Padding(2, 3, 2, 3), BackColor = Color.White, Cursor = Cursors.Hand };
        _icon = new Label { Text = icon, Font = new Font("Segoe UI Emoji", 16), Width = 52, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleCenter };
        var lblTitle = new Label { Text = title, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10, FontStyle.Bold), ForeColor = Color.FromArgb(24, 52, 92), TextAlign = ContentAlignment.MiddleLeft };
        _grade = new Label { Text = "aguardando", Dock = DockStyle.Right, Width = 104, Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = Color.FromArgb(100, 110, 125), TextAlign = ContentAlignment.MiddleCenter };
        // WinForms docks controls in reverse order of the Controls collection. The Fill title,
        // added first, is laid out last and takes only the space left between the right badge and
        // the left icon.
        Panel.Controls.Add(lblTitle);
        Panel.Controls.Add(_grade);
        Panel.Controls.Add(_icon);
        // Clicks on a label go to that label, not to the panel. Each child therefore forwards to
        // OnClick, and so does the panel itself.
        foreach (Control c in Panel.Controls)
            c.Click += (_, _) => OnClick?.Invoke();
        Panel.Click += (_, _) => OnClick?.Invoke();
    }

    public event Action? OnClick;

    /// <summary>Atualiza o indicador de conceito do passo.</summary>
    public void SetResult(StepResult s)
    {
        _result = s;
        _grade.Text = FullDiagnosticRunner.GradeName(s.Grade);
        _grade.ForeColor = Color.White;
        // Any grade past Ruim, such as Critico, falls to the default dark red.
        _grade.BackColor = s.Grade switch { Grade.Otimo => Color.FromArgb(30, 130, 30), Grade.Bom => Color.FromArgb(70, 130, 160), Grade.Alerta => Color.FromArgb(212, 148, 30), Grade.Ruim => Color.FromArgb(220, 90, 0), _ => Color.FromArgb(178, 34, 34) };
        Panel.BackColor = Color.White;
    }

    public void Reset()
    {
        // Clears the stored result and restores the grey placeholder text on a transparent
        // background.
        _result = null;
        _grade.Text = "aguardando";
        _grade.ForeColor = Color.FromArgb(100, 110, 125);
        _grade.BackColor = Color.Transparent;
    }
}
