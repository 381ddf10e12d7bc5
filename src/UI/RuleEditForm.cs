using System.Text.RegularExpressions;
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.UI;

/// <summary>
/// 자동 붙이기 규칙 편집 — 조건(Match)과 붙일 내용(라벨/메모)을 채운다.
///   _rule에 입력을 그대로 묶는다(조건은 RuleMatch, ColorIndex 는 인덱스,
///   once 는 체크박스).
///   정규식은 칠 때(TextChanged)마다 검증 — 상태는 문구+색
///   (정규식 유효는 텍스트의 순수 파생).
///   열림 시 한 번 / 저장(조건 없음 방어 → _rule에 반영 → DialogResult.OK + Close).
/// </summary>
public sealed class RuleEditForm : Form
{
    /// <summary>
    /// The caller's rule object is edited in place, and only when Save succeeds. Cancel leaves it
    /// untouched.
    /// </summary>
    private readonly AttachRule _rule;
    // DPI 스케일 계수 (Form 생성 시점에는 핸들이 없으므로 owner 기준으로 계산).
    private readonly int _dpi;
    private int S(int v) => Dpi.Scale(v, _dpi);

    private readonly TextBox _name = new();
    private readonly TextBox _exe = new();
    private readonly TextBox _titleContains = new();
    private readonly TextBox _titleRegex = new();
    private readonly TextBox _className = new();
    private readonly Label _regexState = new();
    private readonly ComboBox _kind = new();
    private readonly TextBox _text = new();
    private readonly ComboBox _color = new();
    private readonly ComboBox _side = new();
    private readonly CheckBox _once = new();

    public RuleEditForm(AttachRule rule, IWin32Window? owner = null)
    {
        _rule = rule;
        _dpi = Dpi.ForOwner(owner);
        Text = Loc.T("rule.title");
        // 모든 좌표를 96 DPI 기준 디자인 픽셀로 잡고 우리가 S()로 직접 스케일
        // 한다. 자동 스케일(서로 다른 모니터에서 따로 띄우는 폼에는 부정확)에 의존하지 않음.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(S(460), S(450));
        Font = Theme.UiFont(9f);
        BackColor = Theme.UiBg;
        ForeColor = Theme.UiText;
        Icon = Theme.AppIcon;
        Build();
        // LoadRule runs after Build because it fills controls that Build has already laid out. Its
        // final CheckRegex call sets the initial status line.
        LoadRule();
        Dpi.Place(this, owner, overOwner: true);
    }

    private void Build()
    {
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                                Padding = new Padding(S(20), S(14), S(12), 0) };
        Controls.Add(panel);
        int y = 0;

        // ---- 조건 ----
        Section(panel, Loc.T("rule.sec.when"), ref y);
        Row(panel, Loc.T("rule.name"), _name, ref y);
        Row(panel, Loc.T("rule.exe"), _exe, ref y);
        Row(panel, Loc.T("rule.titleContains"), _titleContains, ref y);
        Row(panel, Loc.T("rule.titleRegex"), _titleRegex, ref y);
        _regexState.AutoSize = false;
        // The status line sits in the input column directly under the regex row and reserves 22px
        // whether it is empty or not.
        _regexState.Left = S(150); _regexState.Top = y;
        _regexState.Width = S(280); _regexState.Height = S(18);
        _regexState.ForeColor = Theme.UiSub;
        _regexState.Font = new Font(Font.FontFamily, Font.Size - 1f);
        panel.Controls.Add(_regexState);
        y += S(22);
        // The handler is attached before LoadRule fills the text. Setting the text then triggers a
        // check, and LoadRule also calls CheckRegex explicitly for the case where the text is empty
        // and unchanged.
        _titleRegex.TextChanged += (_, _) => CheckRegex();
        Row(panel, Loc.T("rule.class"), _className, ref y);
        y += S(12);

        // ---- 붙일 것 ----
        Section(panel, Loc.T("rule.sec.attach"), ref y);
        _kind.DropDownStyle = ComboBoxStyle.DropDownList;
        _kind.Items.AddRange(new object[] { Loc.T("rule.label"), Loc.T("rule.note") });
        Row(panel, Loc.T("rule.kind"), _kind, ref y);
        Row(panel, Loc.T("rule.text"), _text, ref y);
        _color.DropDownStyle = ComboBoxStyle.DropDownList;
        // Combo box positions match palette indices one to one, so SelectedIndex is stored
        // directly as ColorIndex.
        for (int i = 0; i < Theme.Palette.Length; i++) _color.Items.Add(Theme.PaletteName(i));
        Row(panel, Loc.T("rule.color"), _color, ref y);
        _side.DropDownStyle = ComboBoxStyle.DropDownList;
        // This order (Top, Right, Left, Bottom) must match both switches in LoadRule and OnSave.
        _side.Items.AddRange(new object[] { Loc.T("rule.side.top"), Loc.T("rule.side.right"),
                                            Loc.T("rule.side.left"), Loc.T("rule.side.bottom") });
        Row(panel, Loc.T("rule.side"), _side, ref y);

        _once.Text = Loc.T("rule.once"); _once.AutoSize = true;
        _once.Left = S(150); _once.Top = y;
        panel.Controls.Add(_once);
        y += S(26);
        var onceHint = new Label
        {
            Text = Loc.T("rule.onceHint"), AutoSize = false,
            Left = S(150), Top = y, Width = S(280), Height = S(32),
            ForeColor = Theme.UiSub,
            Font = new Font(Font.FontFamily, Font.Size - 1f)
        };
        panel.Controls.Add(onceHint);
        y += S(40);

        // Gives the scrolling panel the full content height so rows stay reachable on a short or
        // scaled window.
        panel.AutoScrollMinSize = new Size(0, y + S(12));

        var bottom = new Panel
        {
            Dock = DockStyle.Bottom, Height = S(52), BackColor = Theme.UiBg
        };
        Controls.Add(bottom);

        var save = new Button { Text = Loc.T("set.save"), Width = S(100), Height = S(32),
                                FlatStyle = FlatStyle.Flat,
                                BackColor = Theme.UiAccent, ForeColor = Color.White };
        save.FlatAppearance.BorderColor = Theme.UiAccent;
        save.Click += OnSave;
        var cancel = new Button { Text = Loc.T("set.cancel"), Width = S(80), Height = S(32),
                                  FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
        cancel.FlatAppearance.BorderColor = Theme.UiLine;
        bottom.Controls.AddRange(new Control[] { save, cancel });
        // The buttons are positioned from the right edge of the bottom bar on every resize,
        // because it has no fixed width until it is docked.
        bottom.Resize += (_, _) =>
        {
            cancel.Left = bottom.ClientSize.Width - S(16) - cancel.Width;
            cancel.Top = S(10);
            save.Left = cancel.Left - save.Width - S(8);
            save.Top = S(10);
        };

        AcceptButton = save;
        CancelButton = cancel;
    }

    private void Section(Panel p, string title, ref int y)
    {
        p.Controls.Add(new Label
        {
            Text = title, AutoSize = true, Left = S(20), Top = y,
            Font = new Font(p.Font.FontFamily, p.Font.Size + 1f, FontStyle.Bold),
            ForeColor = Color.FromArgb(90, 130, 200)
        });
        y += S(26);
    }

    private void Row(Panel p, string label, Control c, ref int y)
    {
        var lb = new Label { Text = label, AutoSize = true, Left = S(28), Top = y + S(4) };
        p.Controls.Add(lb);

        // 긴 레이블이 입력란과 겹치면 입력란을 레이블 아래 줄로
        // 내린다. 판정은 순수(Theme.LabelOverflows).
        var f = Dpi.FontFor(p.Font, _dpi);
        // A label too wide for the 150px input column pushes the control down one text line plus
        // 6px, so the label gets a line of its own.
        if (Theme.LabelOverflows(label, f, S(28), S(150), S(6)))
            y += TextRenderer.MeasureText(label ?? "", f).Height + S(6);

        c.Left = S(150); c.Top = y; c.Width = S(280);
        p.Controls.Add(c);
        // A row advances by at least 28px, or more if the control is taller.
        y += Math.Max(S(28), c.Height + S(4));
    }

    private void LoadRule()
    {
        _name.Text = _rule.Name ?? "";
        _exe.Text = _rule.Match?.Exe ?? "";
        _titleContains.Text = _rule.Match?.TitleContains ?? "";
        _titleRegex.Text = _rule.Match?.TitleRegex ?? "";
        _className.Text = _rule.Match?.ClassName ?? "";
        // Any kind other than "note" (compared case-insensitively), including null, is shown as a
        // label.
        _kind.SelectedIndex = string.Equals(_rule.Action?.Kind, "note", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _text.Text = _rule.Action?.Text ?? "";
        // An out-of-range stored colour index is clamped into the palette range. For example, 99
        // with 8 colours becomes 7.
        _color.SelectedIndex = Math.Clamp(_rule.Action?.ColorIndex ?? 0, 0, Theme.Palette.Length - 1);
        // Any side other than Top, Right or Left maps to index 3, which is Bottom.
        _side.SelectedIndex = (_rule.Action?.Side ?? AnchorSide.Top) switch
        {
            AnchorSide.Top => 0, AnchorSide.Right => 1, AnchorSide.Left => 2, _ => 3
        };
        _once.Checked = _rule.Once;
        CheckRegex();
    }

    // titleRegex 칠 때마다 = 텍스트의 순수 파생 (유효/오류 문구+색).
    private void CheckRegex()
    {
        string rx = _titleRegex.Text.Trim();
        // An empty pattern means no regex condition, so the status line is cleared instead of
        // showing an error.
        if (rx.Length == 0) { _regexState.Text = ""; return; }
        try
        {
            // The Regex object is built only to validate the pattern and is then discarded. Its
            // options match those used in OnSave.
            _ = new Regex(rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                          TimeSpan.FromMilliseconds(50));
            _regexState.Text = Loc.T("rule.regexOk");
            _regexState.ForeColor = Color.FromArgb(40, 130, 70);
        }
        catch (Exception ex)
        {
            // The parse error message is shown inline so the user can see what is wrong while
            // typing.
            _regexState.Text = Loc.T("rule.regexBad") + " — " + ex.Message;
            _regexState.ForeColor = Color.FromArgb(180, 60, 60);
        }
    }

    private void OnSave(object? sender, EventArgs e)
    {
        // 하나 이상의 조건 필요. 붙일 내용은 비워도 됨.
        var m = new RuleMatch
        {
            Exe = _exe.Text.Trim(),
            TitleContains = _titleContains.Text.Trim(),
            TitleRegex = _titleRegex.Text.Trim(),
            ClassName = _className.Text.Trim()
        };
        // A rule needs at least one condition. The label or note text may be left empty.
        if (m.IsEmpty)
        {
            MessageBox.Show(this, Loc.T("rule.needCondition"), Loc.T("rule.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // The pattern is validated again on save, because the inline status line only warns and
        // does not block saving.
        if (!string.IsNullOrWhiteSpace(m.TitleRegex))
        {
            try { _ = new Regex(m.TitleRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                                TimeSpan.FromMilliseconds(50)); }
            catch
            {
                MessageBox.Show(this, Loc.T("rule.regexBad"), Loc.T("rule.title"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        // Nothing is written to _rule until every check has passed, so a rejected save leaves the
        // rule unchanged.
        _rule.Name = _name.Text.Trim();
        _rule.Match = m;
        _rule.Action ??= new RuleAction();
        _rule.Action.Kind = _kind.SelectedIndex == 1 ? "note" : "label";
        // The text is stored untrimmed, unlike the match fields.
        _rule.Action.Text = _text.Text;
        _rule.Action.ColorIndex = Math.Clamp(_color.SelectedIndex, 0, Theme.Palette.Length - 1);
        _rule.Action.Side = _side.SelectedIndex switch
        {
            0 => AnchorSide.Top, 1 => AnchorSide.Right, 2 => AnchorSide.Left, _ => AnchorSide.Bottom
        };
        _rule.Once = _once.Checked;
        DialogResult = DialogResult.OK;
        Close();
    }
}
