/*
 * Shows the update dialog in one of two modes: offering a newer version, or confirming after
 * install with just a close button. The constructor fixes the mode and the version text. Build
 * then lays out the header, the release notes and a footer, and the detected install kind decides
 * the primary button text and the hint. Clicking the primary button runs OnPrimary, which copies a
 * package manager command, opens the download page, or downloads and applies the update with
 * progress and exits the app on success. The Later and Skip buttons hand the choice to the core's
 * news service and close the form.
 */
using WindowPin.Models;
using WindowPin.Services;

namespace WindowPin.UI;

public sealed class UpdateForm : Form
{
    readonly AppCore _core;
    readonly VersionInfo _v;
    readonly bool _postInstall;
    readonly string _newVersion;

    Label _status;
    ProgressBar _bar;
    FlatButton _btnGo;
    FlatButton _btnLater, _btnSkip;
    /// <summary>
    /// True only while a download runs; OnPrimary returns early when it is set, so a second click
    /// cannot start another download.
    /// </summary>
    bool _working;

    readonly int _dpi;
    /// <summary>
    /// Scales a layout value for the DPI read once in the constructor; every size set in Build goes
    /// through it.
    /// </summary>
    int S(int v) { return Dpi.Scale(v, _dpi); }

    // Normal (yeni sürüm) açılış.
    public UpdateForm(AppCore core, VersionInfo v) : this(core, v, false, null) { }

    // Kurulum sonrası: aynı ekran, sadece onay modunda - kurulmuş sürümü gösterir.
    public static UpdateForm PostInstall(AppCore core, VersionInfo v)
    {
        // Passing the running version makes the header show what is now installed rather than the
        // offered version.
        return new UpdateForm(core, v, true, LegalText.Version);
    }

    UpdateForm(AppCore core, VersionInfo v, bool postInstall, string newVersion)
    {
        _core = core;
        _v = v;
        _postInstall = postInstall;
        // Post-install shows the given version, falling back to the running one; the normal mode
        // shows the offered version, or an empty string when v is null.
        _newVersion = postInstall ? (newVersion ?? LegalText.Version) : (v?.Latest ?? "");
        _dpi = Dpi.ForOwner(null);

        Text = _postInstall ? Loc.T("upd.doneTitle") : Loc.T("upd.whatsNew");
        // Automatic scaling is off so that only the manual scaling through S applies to the sizes
        // below.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(S(560), S(460));
        MinimumSize = new Size(S(460), S(360));
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        Font = Theme.UiFont(9f);
        Icon = Theme.AppIcon;
        BackColor = Theme.UiBg;
        DoubleBuffered = true;

        Build();
        Dpi.Place(this, null);
    }

    void Build()
    {
        var topRow = new Panel { Dock = DockStyle.Top, Height = S(64), BackColor = Theme.UiBg, Padding = new Padding(S(20), S(14), S(20), 0) };
        var subtitle = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = S(26),
            Font = Theme.TitleFont(13f),
            ForeColor = Theme.UiText,
            Text = _postInstall ? Loc.T("upd.doneHead", _newVersion) : Loc.T("upd.availableHead", _newVersion)
        };
        var verLine = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = S(20),
            ForeColor = Theme.UiSub,
            Text = _postInstall ? "" : (Loc.T("upd.fromTo", LegalText.Version, _newVersion) + SizeSuffix())
        };
        // Docked controls are laid out from the last added to the first, so subtitle, added after
        // verLine, sits above it.
        topRow.Controls.Add(verLine);
        topRow.Controls.Add(subtitle);

        var body = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.UiCard,
            ForeColor = Theme.UiText,
            Font = Theme.BodyFont(10.5f),
            ScrollBars = ScrollBars.Vertical,
            Text = NotesText()
        };
        // Collapsing the selection to the start keeps the read-only text from showing as fully
        // selected when the box gets focus.
        body.GotFocus += (s, e) => { body.Select(0, 0); };
        var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(S(20), S(8), S(20), S(8)), BackColor = Theme.UiBg };
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Theme.UiCard, Padding = new Padding(S(14)) };
        card.Controls.Add(body);
        pad.Controls.Add(card);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = S(92), BackColor = Theme.UiBg, Padding = new Padding(S(20), 0, S(20), S(12)) };
        _bar = new ProgressBar { Dock = DockStyle.Top, Height = S(6), Style = ProgressBarStyle.Continuous, Visible = false };
        _status = new Label { Dock = DockStyle.Top, Height = S(22), ForeColor = Theme.UiSub, Text = HintText() };

        var row = new Panel { Dock = DockStyle.Bottom, Height = S(44) };
        _btnGo = new FlatButton { Primary = true, Height = S(34), Width = S(150), Radius = S(8), Text = PrimaryText() };
        _btnGo.Click += OnPrimary;
        _btnLater = new FlatButton { Height = S(34), Width = S(90), Radius = S(8), Text = Loc.T("upd.later") };
        _btnLater.Click += (s, e) => { _core.News.DeferUpdate(); Close(); };
        _btnSkip = new FlatButton { Height = S(34), Width = S(130), Radius = S(8), Text = Loc.T("upd.skip") };
        _btnSkip.Click += (s, e) => { _core.News.SkipUpdate(_newVersion); Close(); };

        if (_postInstall)
        {
            // Sürüm zaten kuruldu: tek "Kapat" butonu.
            _btnGo.Text = Loc.T("about.close");
            _btnLater.Visible = false;
            _btnSkip.Visible = false;
        }

        row.Controls.AddRange(new Control[] { _btnGo, _btnLater, _btnSkip });
        // Buttons are placed right to left by hand on each resize: with unscaled widths 150, 90
        // and 130, a gap of 8 and a row 520 wide, Go sits at 370, Later at 370 − 90 − 8 = 272 and
        // Skip at 272 − 130 − 8 = 134.
        row.Resize += (s, e) =>
        {
            int right = row.ClientSize.Width;
            _btnGo.Left = right - _btnGo.Width;
            _btnGo.Top = S(5);
            _btnLater.Left = _btnGo.Left - _btnLater.Width - S(8);
            _btnLater.Top = S(5);
            _btnSkip.Left = _btnLater.Left - _btnSkip.Width - S(8);
            _btnSkip.Top = S(5);
        };
        footer.Controls.Add(row);
        footer.Controls.Add(_status);
        footer.Controls.Add(_bar);

        // Added last, topRow is docked first and takes the top, footer then takes the bottom, and
        // pad fills what remains between them.
        Controls.Add(pad);
        Controls.Add(footer);
        Controls.Add(topRow);
    }

    string NotesText()
    {
        string t = _v?.NotesFor(Loc.Lang) ?? "";
        if (string.IsNullOrWhiteSpace(t)) t = Loc.T("upd.noNotes");
        // Line endings are first collapsed to LF and then expanded to CRLF, so mixed input ends up
        // all CRLF without doubled breaks, which the multiline TextBox needs to break lines.
        return t.Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    string SizeSuffix()
    {
        long bytes = 0;
        // The size is shown only when PickArtifact finds an artifact for this version; 3,670,016
        // bytes gives 3.5 MB, and 2,097,152 gives 2 MB because the format drops a zero decimal.
        if (_v != null && UpdateInstaller.PickArtifact(_v, out _, out _)) bytes = _v.SizeBytes;
        if (bytes <= 0) return "";
        return "  ·  " + Math.Round(bytes / 1024.0 / 1024.0, 1).ToString("0.#") + " MB";
    }

    string PrimaryText()
    {
        // A package manager install takes priority over self-update, the same order HintText and
        // OnPrimary use.
        var kind = UpdateInstaller.DetectInstallKind();
        if (kind == InstallKind.WinGet || kind == InstallKind.Scoop) return Loc.T("upd.copyCommand");
        if (_v != null && UpdateInstaller.CanSelfUpdate(_v)) return Loc.T("upd.now");
        return Loc.T("upd.download");
    }

    string HintText()
    {
        if (_postInstall) return "";
        var kind = UpdateInstaller.DetectInstallKind();
        if (kind == InstallKind.WinGet) return Loc.T("upd.viaWinget", UpdateInstaller.ManagerCommand(kind));
        if (kind == InstallKind.Scoop) return Loc.T("upd.viaScoop", UpdateInstaller.ManagerCommand(kind));
        // need is the runtime the lite build requires, and it is inserted into the hint text.
        if (_v != null && UpdateInstaller.LiteRuntimeMissing(_v, out var need)) return Loc.T("upd.liteRuntime", need);
        if (_v != null && !UpdateInstaller.CanSelfUpdate(_v)) return Loc.T("upd.manualOnly");
        return "";
    }

    async void OnPrimary(object sender, EventArgs e)
    {
        if (_postInstall) { Close(); return; }
        if (_working) return;

        var kind = UpdateInstaller.DetectInstallKind();
        if (kind == InstallKind.WinGet || kind == InstallKind.Scoop)
        {
            // Clipboard access can throw while another process holds it; the status then shows
            // the failure instead of the copy.
            try { Clipboard.SetText(UpdateInstaller.ManagerCommand(kind)); _status.Text = Loc.T("upd.copied"); }
            catch (Exception ex) { _status.Text = ex.Message; }
            return;
        }

        // Without version info or a self-update path, the primary button sends the user to the
        // download page instead.
        if (_v == null || !UpdateInstaller.CanSelfUpdate(_v))
        {
            OpenSite();
            Close();
            return;
        }

        // All buttons are disabled during the download, so Later and Skip cannot close the form
        // mid-install.
        _working = true;
        _btnGo.Enabled = false; _btnLater.Enabled = false; _btnSkip.Enabled = false;
        _bar.Visible = true; _bar.Value = 0;

        var inst = new UpdateInstaller(_core.Store);
        // Progress<int> posts reports to the UI context it was created on; values are clamped
        // because a ProgressBar rejects values outside its default 0–100 range.
        var prog = new Progress<int>(p => { try { _bar.Value = Math.Clamp(p, 0, 100); } catch { } });
        // ConfigureAwait(true) resumes on the UI thread, so the control updates below run there;
        // stages not listed keep the current status text.
        bool ok = await inst.DownloadAndApplyAsync(_v, prog, st =>
        {
            try
            {
                _status.Text = st switch
                {
                    UpdateStage.Downloading => Loc.T("upd.downloading"),
                    UpdateStage.Verifying => Loc.T("upd.verifying"),
                    UpdateStage.Replacing => Loc.T("upd.replacing"),
                    _ => _status.Text
                };
            }
            catch { }
        }).ConfigureAwait(true);

        if (ok)
        {
            // On success the app exits for the update, and nothing after this touches the form.
            _core.ExitForUpdate();
            return;
        }

        _bar.Visible = false;
        // On failure the installer's own error is shown when it set one, and all controls are
        // restored so the user can retry.
        _status.Text = inst.LastError ?? Loc.T("upd.errDownload");
        _btnGo.Enabled = true; _btnLater.Enabled = true; _btnSkip.Enabled = true;
        _working = false;
    }

    void OpenSite()
    {
        try
        {
            // Trailing slashes are trimmed so the language path joins with a single slash, for
            // example a base ending in '/' plus language 'en' gives base/en/#download.
            string url = (_core.Store.Settings.SiteUrl ?? "").TrimEnd('/');
            if (url.Length == 0) url = "https://windowpin.example";
            string fallback = url + "/" + Loc.Lang + "/#download";
            // A download URL supplied with the version takes precedence over the built site link.
            NewsStyle.Open(!string.IsNullOrWhiteSpace(_v?.Url) ? _v.Url : fallback);
        }
        catch { }
    }
}
