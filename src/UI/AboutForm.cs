/*
 * Builds an About window with an info tab (version, data folder, snap tip, business details) plus
 * privacy and terms tabs in the current language. Every pixel size goes through S, so the layout
 * follows the DPI taken from the owner at construction. Dpi.Place then positions the finished
 * window, and both Close and Escape close it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using WindowPin.Services;

namespace WindowPin.UI;

public sealed class AboutForm : Form
{
    /// <summary>
    /// Captured once in the constructor; S runs each design size through Dpi.Scale with it, so all
    /// sizes share one DPI.
    /// </summary>
    private readonly int _dpi;
    private int S(int v) => Dpi.Scale(v, _dpi);

    public AboutForm(string dataFolder, IWin32Window owner = null)
    {
        // 생성 동안은 모니터 해상도 DPI로(알림 창과 동일 원칙).
        _dpi = Dpi.ForOwner(owner);
        Text = Loc.T("about.title");
        AutoScaleMode = AutoScaleMode.None;       // S()로 명시 처리(WinForms 자동 스케일과 이중 적용 방지)
        ClientSize = new Size(S(720), S(560));
        MinimumSize = new Size(S(560), S(420));
        Font = Theme.UiFont(9f);
        Icon = Theme.AppIcon;
        BackColor = Theme.UiBg;
        DoubleBuffered = true;

        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(S(16), S(6)), Font = Theme.UiFont(9f) };

        // 정보 탭 — 카드가 아니라 창의 탭 본문 그 자체.
        var info = new TabPage(Loc.T("about.title"))
        {
            BackColor = Theme.UiCard,
            Padding = new Padding(S(20)),
        };
        // The text first collapses CRLF to LF and then expands each LF to CRLF. A multiline
        // TextBox breaks lines only at CRLF, and the two steps keep existing CRLF pairs from
        // becoming CR CR LF.
        var infoBox = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.UiCard,
            ForeColor = Theme.UiText,
            Font = Theme.BodyFont(10.5f),
            Text = (Loc.T("about.body", LegalText.Version, dataFolder) + "\n\n" + Loc.T("tip.snap")
                    + "\n\n" + Loc.T("about.business")
                    + "\n샘플상사 · 대표 홍길동"
                    + "\n사업자등록번호 000-00-00000"
                    + "\n통신판매업 신고번호 제0000-예시-0000호"
                    + "\n예시도 예시군 예시면 예시로 1"
                    + "\n000-0000-0000 · contact@sample-company.example")
                   .Replace("\r\n", "\n").Replace("\n", "\r\n"),
        };
        infoBox.ScrollBars = ScrollBars.Vertical;
        // Collapsing the selection on focus stops the whole text from showing as selected.
        infoBox.GotFocus += (s, e) => infoBox.Select(0, 0);
        info.Controls.Add(infoBox);
        tabs.TabPages.Add(info);

        // 개인정보처리방침·이용약관 — 현재 언어로.
        tabs.TabPages.Add(MakeDocTab(Loc.T("about.privacy"), LegalText.Privacy(Loc.Lang)));
        tabs.TabPages.Add(MakeDocTab(Loc.T("about.terms"), LegalText.Terms(Loc.Lang)));

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = S(56), BackColor = Theme.UiBg };
        var close = new FlatButton { Text = Loc.T("about.close"), Width = S(104), Height = S(34), Radius = S(8), Primary = true };
        close.Click += (s, e) => Close();
        bottom.Controls.Add(close);
        // Keeps the button 18 scaled pixels from the right edge. With S as identity and a 720-wide
        // panel, Left = 720 - 104 - 18 = 598, and Top 11 centers the 34-high button in the 56-high
        // strip.
        bottom.Resize += (s, e) => { close.Left = bottom.ClientSize.Width - close.Width - S(18); close.Top = S(11); };

        // 탭 컨트롤이 창 전체를 채우도록(양옆 여백은 창 배경 그대로).
        var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(16), S(14), S(16), S(4)), BackColor = Theme.UiBg };
        pad.Controls.Add(tabs);
        // The Fill panel is added before the Bottom panel, so the bottom strip docks first and the
        // tabs fill what remains.
        Controls.Add(pad);
        Controls.Add(bottom);

        Load += (s, e) => { close.Left = bottom.ClientSize.Width - close.Width - S(18); close.Top = S(11); };
        CancelButton = null;
        // KeyPreview lets the form see Escape before the focused text box does.
        KeyPreview = true;
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // 알림 창과 같은 원칙 — 모니터 해상도 DPI로 생성 후 창만 소유자 모니터로
        Dpi.Place(this, owner, false);
    }

    /// <summary>
    /// Builds a read-only scrolling tab with the same line-ending normalization and focus handling
    /// as the info tab; a null body throws.
    /// </summary>
    private TabPage MakeDocTab(string title, string body)
    {
        var p = new TabPage(title) { Padding = new Padding(S(20)), BackColor = Theme.UiCard };
        var box = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.UiCard,
            ForeColor = Theme.UiText,
            Font = Theme.BodyFont(9.75f),
            Text = body.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            WordWrap = true,
        };
        box.GotFocus += (s, e) => box.Select(0, 0);
        p.Controls.Add(box);
        return p;
    }
}
