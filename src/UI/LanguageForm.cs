/*
 * Shows a fixed-size dialog that lists every entry of Loc.Languages. Each entry shows its native
 * name, with the English name in parentheses when the two differ. The entry whose Code equals the
 * given code is preselected. The OK button, which is also the AcceptButton for Enter, and a
 * double-click both call Choose. Choose stores the selected Code in Chosen and closes with
 * DialogResult.OK; closing any other way leaves Chosen empty.
 */
using WindowPin.Services;

namespace WindowPin.UI;

/// <summary>The first-run language picker: lists Loc.Languages with the current one selected.</summary>
public sealed class LanguageForm : Form
{
    /// <summary>The chosen language code; empty when closed without a choice.</summary>
    public string Chosen { get; private set; } = "";

    private readonly ListBox _list;

    public LanguageForm(string current)
    {
        // Uses the system DPI, since this dialog has no owner window to take it from.
        int S(int v) => Dpi.Scale(v, Dpi.SystemDpi);
        Text = "WindowPin";
        Icon = Theme.AppIcon;
        Font = Theme.UiFont(10f);
        BackColor = Theme.UiBg;
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(S(320), S(260));

        _list = new ListBox { Left = S(16), Top = S(16), Width = S(288), Height = S(180), IntegralHeight = false };
        // Items follow Loc.Languages order, so a list index is also an array index, which Choose
        // relies on.
        foreach (var l in Loc.Languages) _list.Items.Add(l.Native == l.English ? l.Native : l.Native + " (" + l.English + ")");
        // An unknown code makes FindIndex return -1, which is clamped to the first language.
        _list.SelectedIndex = Math.Max(0, Array.FindIndex(Loc.Languages, l => l.Code == current));
        _list.DoubleClick += (_, _) => Choose();

        var ok = new FlatButton { Text = "OK", Primary = true, Left = S(204), Top = S(212), Width = S(100), Height = S(32) };
        ok.Click += (_, _) => Choose();
        AcceptButton = ok;
        Controls.Add(_list);
        Controls.Add(ok);
    }

    private void Choose()
    {
        // Without a selection the dialog stays open.
        if (_list.SelectedIndex < 0) return;
        Chosen = Loc.Languages[_list.SelectedIndex].Code;
        DialogResult = DialogResult.OK;
        Close();
    }
}
