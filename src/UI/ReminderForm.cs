/*
 * Shows a fixed-size dialog for choosing a reminder time and repeat mode, through preset buttons,
 * a date-time picker and a repeat list. Save stores the picker value and the chosen repeat key and
 * closes with OK. Clear sets the time to null and the repeat to "none" and closes with Ignore.
 * Cancel leaves both properties at their defaults. Every coordinate is a 96-DPI design pixel that
 * is scaled by S against the owner's DPI.
 */
using WindowPin.Services;

namespace WindowPin.UI;

public sealed class ReminderForm : Form
{
    /// <summary>
    /// Starts as null rather than the constructor's current value, so callers should read it only
    /// after OK or Ignore.
    /// </summary>
    public DateTime? ReminderAt { get; private set; }
    /// <summary>
    /// Always holds a repeat key from Build's key array, never the localized label shown in the
    /// list.
    /// </summary>
    public string ReminderRepeat { get; private set; } = "none";
    private DateTimePicker _dtp = null!;
    private ComboBox _cboRepeat = null!;
    // DPI 스케일 계수 (Form 생성 시점에는 핸들이 없으므로 owner 기준으로 계산).
    private readonly int _dpi;
    private int S(int v) => Dpi.Scale(v, _dpi);
    private Font SF(Font f) => Dpi.FontFor(f, _dpi);

    public ReminderForm(DateTime? current, string repeat, IWin32Window? owner = null)
    {
        // This must be set before Build, because S and SF read _dpi.
        _dpi = Dpi.ForOwner(owner);
        Text = Loc.T("rem.title");
        // 모든 좌표를 96 DPI 기준 디자인 픽셀로 잡고 우리가 S()로 직접 스케일
        // 한다. 자동 스케일(서로 다른 모니터에서 따로 띄우는 폼에는 부정확)에 의존하지 않음.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = Theme.UiFont(9f);
        BackColor = Theme.UiBg;
        ForeColor = Theme.UiText;
        Build(current, repeat);
        // Runs after Build, because Build sets ClientSize and placement needs the final size.
        Dpi.Place(this, owner);
    }

    private void Build(DateTime? current, string repeat)
    {
        var root = new Panel { Dock = DockStyle.Fill };
        Controls.Add(root);

        int pad = S(20);

        // ---- 퀵 프리셋 ----
        int presetX = pad, presetY = pad;
        // These times are computed once when the form is built, so "in 10 minutes" counts from
        // opening, not from the click; the third preset is 09:00 on the next day.
        var presets = new (string label, DateTime when)[]
        {
            (Loc.T("rem.in10"),    DateTime.Now.AddMinutes(10)),
            (Loc.T("rem.in1h"),    DateTime.Now.AddHours(1)),
            (Loc.T("rem.tomorrow"),DateTime.Today.AddDays(1).AddHours(9)),
        };
        foreach (var (label, when) in presets)
        {
            var b = new Button
            {
                Text = label,
                Left = presetX, Top = presetY,
                Height = S(26),
                Width = Theme.FitWidth(label, SF(Font), S(60), S(24)),
                FlatStyle = FlatStyle.Flat
            };
            b.FlatAppearance.BorderColor = Theme.UiLine;
            var captured = when;
            // The lambda reads _dtp at click time, after Build has assigned it further down.
            b.Click += (_, _) => { _dtp.Value = captured; };
            root.Controls.Add(b);
            // After the loop presetX overshoots the last button by one 6-pixel gap, which the
            // content-width calculation subtracts again.
            presetX += b.Width + S(6);
        }

        int y = presetY + S(40);
        // This is the x where the input column starts: pad plus the wider of the two labels, at
        // least 70 design pixels.
        int labelW = pad + Math.Max(S(70), Math.Max(
            Theme.FitWidth(Loc.T("rem.when"),   SF(Font), 0, S(12)),
            Theme.FitWidth(Loc.T("rem.repeat"), SF(Font), 0, S(12))));

        var lblWhen = new Label
        {
            Text = Loc.T("rem.when"),
            AutoSize = true,
            Left = pad, Top = y + S(3)
        };
        _dtp = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "yyyy-MM-dd  HH:mm",
            Value = current ?? DateTime.Now.AddHours(1),
            Left = labelW, Top = y, Width = S(200)
        };
        root.Controls.AddRange(new Control[] { lblWhen, _dtp });
        y += S(34);

        var lblRepeat = new Label
        {
            Text = Loc.T("rem.repeat"),
            AutoSize = true, Left = pad, Top = y + S(3)
        };
        _cboRepeat = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Left = labelW, Top = y, Width = S(160)
        };
        // cboRepeat 항목이 "none"/"daily"/... 영문 키. 표시는 한국어(Loc.T), 값은 키 그대로.
        var repeatKeys = new[] { "none", "daily", "weekdays", "weekly" };
        var repeatLabels = new[] { Loc.T("rem.repeat.none"), Loc.T("rem.repeat.daily"),
                                   Loc.T("rem.repeat.weekdays"), Loc.T("rem.repeat.weekly") };
        _cboRepeat.Items.AddRange(repeatLabels.Cast<object>().ToArray());
        // A null or unknown key falls back to index 0, so "monthly" gives -1 and then selects
        // "none".
        int repeatIdx = Array.IndexOf(repeatKeys, repeat ?? "none");
        _cboRepeat.SelectedIndex = repeatIdx < 0 ? 0 : repeatIdx;
        root.Controls.AddRange(new Control[] { lblRepeat, _cboRepeat });
        y += S(34);

        // ---- 버튼 ----
        var save = new Button
        {
            Text = Loc.T("set.save"),
            Width = Theme.FitWidth(Loc.T("set.save"), SF(Font), S(90), S(24)),
            Height = S(28),
            Left = labelW, Top = y + S(10),
            FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.OK,
            BackColor = Theme.UiAccent,
            ForeColor = Color.White
        };
        save.FlatAppearance.BorderColor = Theme.UiAccent;

        var clear = new Button
        {
            Text = Loc.T("rem.clear"),
            Width = Theme.FitWidth(Loc.T("rem.clear"), SF(Font), S(90), S(24)),
            Height = S(28),
            Left = save.Right + S(8), Top = y + S(10),
            FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.Ignore  // "지우기"
        };
        clear.FlatAppearance.BorderColor = Theme.UiLine;

        var cancel = new Button
        {
            Text = Loc.T("set.cancel"),
            Width = Theme.FitWidth(Loc.T("set.cancel"), SF(Font), S(80), S(24)),
            Height = S(28),
            Left = clear.Right + S(8), Top = y + S(10),
            FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.Cancel
        };
        cancel.FlatAppearance.BorderColor = Theme.UiLine;

        root.Controls.AddRange(new Control[] { save, clear, cancel });

        // 컨텐츠 폭은 가장 넓은 요소(프리셋 줄·픽커·버튼 줄) 기준으로 자동 산정한다.
        int contentW = Math.Max(Math.Max(presetX - S(6), _dtp.Right), cancel.Right);
        // For example, if the button row ends at 310 and pad is 20, w is 330; a narrow layout
        // still gets at least 300.
        int w = Math.Max(S(300), contentW + pad);
        ClientSize = new Size(w, cancel.Bottom + pad);

        save.Click += (_, _) =>
        {
            ReminderAt = _dtp.Value;
            // The clamp keeps the lookup in range even if SelectedIndex is -1.
            ReminderRepeat = repeatKeys[Math.Clamp(_cboRepeat.SelectedIndex, 0, repeatKeys.Length - 1)];
            DialogResult = DialogResult.OK;
            Close();
        };
        clear.Click += (_, _) =>
        {
            ReminderAt = null;
            ReminderRepeat = "none";
            DialogResult = DialogResult.Ignore;
            Close();
        };

        AcceptButton = save;
        // Enter triggers save and Esc triggers cancel, which leaves ReminderAt null and
        // ReminderRepeat "none".
        CancelButton = cancel;
    }
}
