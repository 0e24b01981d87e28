/*
 * Builds the tray settings window with four tabs: allowed sites, print history, options, and
 * about/update. The constructor builds the pages, selects the requested tab, then subscribes to
 * config, print-log and updater events. Those events can fire off the UI thread, so each handler
 * queues a reload onto the window's thread with BeginInvoke. Option controls write straight into
 * AgentConfig or AutoStart. The two lists are never edited in place; they are rebuilt whole from
 * AgentConfig.Current and PrintLog.Recent whenever their event fires.
 */
using System.Diagnostics;

namespace CalvoNex.Agent;

/// <summary>
/// 트레이 설정 창 — 허용한 사이트 관리, 인쇄 기록 열람, 시작프로그램·기본 프린터·변조 방지 설정.
/// 보안 결정을 바꾸는 화면이므로 모두 실제 사용자가 앉아 있는 데스크톱 창에서만 할 수 있도록 이 트레이 앱에서만 연다.
/// </summary>
public sealed class SettingsForm : Form {
    /// <summary>
    /// Local server port, used only as text on the about tab.
    /// </summary>
    readonly int _port;
    readonly Updater _updater;
    /// <summary>
    /// HideSelection is off so the selected rows stay highlighted while focus moves to the revoke
    /// button.
    /// </summary>
    readonly ListView _sites = new() {
        View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false
    };
    readonly ListView _logs = new() { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill };
    readonly ComboBox _printer = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340 };
    readonly CheckBox _autoStart = new() { Text = "Windows 시작 시 자동 실행", AutoSize = true };
    readonly CheckBox _blockVirtual = new() { Text = "가상 프린터(PDF·XPS·팩스 등)로의 출력을 항상 거부", AutoSize = true };
    readonly CheckBox _autoUpdate = new() { Text = "자동 업데이트 (인쇄가 없을 때 새 버전을 자동으로 설치)", AutoSize = true };
    readonly Label _latest = new() { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
    readonly Label _lastCheck = new() { AutoSize = true, Margin = new Padding(0, 6, 0, 0), MaximumSize = new Size(680, 0) };
    readonly Button _checkNow = new() { Text = "지금 확인", AutoSize = true };
    readonly Button _installNow = new() { AutoSize = true, Visible = false };
    readonly TabControl _tabs = new() { Dock = DockStyle.Fill };

    /// <summary>
    /// initialTab may be any int; SelectTab clamps it into range.
    /// </summary>
    public SettingsForm(int port, int initialTab, Updater updater) {
        _port = port;
        _updater = updater;
        Text = "CalvoNex Print Agent 설정";
        Icon = TrayApp.AppIcon;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Malgun Gothic", 9f);
        ClientSize = new Size(760, 460);
        MinimumSize = new Size(560, 360);

        // The order of these Add calls fixes the tab indices used by SelectTab and by the tray
        // menu: 0 sites, 1 print history, 2 options, 3 about.
        _tabs.TabPages.Add(SitesPage());
        _tabs.TabPages.Add(LogsPage());
        _tabs.TabPages.Add(OptionsPage());
        _tabs.TabPages.Add(AboutPage());
        SelectTab(initialTab);
        Controls.Add(_tabs);

        // Handlers act only once the window handle exists, so events raised before the form is
        // shown are ignored. The three Load calls below fill the initial contents instead.
        AgentConfig.Changed += OnConfigChanged;
        PrintLog.Appended += OnLogAppended;
        _updater.Changed += OnUpdateChanged;
        // The event sources live beyond this form, so the handlers are removed on close. Otherwise
        // a closed form would stay referenced and keep queueing reloads.
        FormClosed += (_, _) => {
            AgentConfig.Changed -= OnConfigChanged;
            PrintLog.Appended -= OnLogAppended;
            _updater.Changed -= OnUpdateChanged;
        };
        LoadSites();
        LoadLogs();
        LoadUpdate();
    }

    /// <summary>
    /// Out-of-range indices go to the nearest tab, e.g. 7 selects tab 3 and -1 selects tab 0.
    /// </summary>
    public void SelectTab(int tab) => _tabs.SelectedIndex = Math.Clamp(tab, 0, 3);

    /// <summary>
    /// BeginInvoke defers LoadSites to the form's thread. The handle check skips the call before
    /// the window exists, when BeginInvoke could not be used.
    /// </summary>
    void OnConfigChanged() {
        if(IsHandleCreated) BeginInvoke(LoadSites);
    }

    /// <summary>
    /// IsDisposed is checked too, so an update event that arrives after the form is disposed does
    /// not call BeginInvoke on it.
    /// </summary>
    void OnUpdateChanged() {
        if(IsHandleCreated && !IsDisposed) BeginInvoke(LoadUpdate);
    }

    void OnLogAppended() {
        if(IsHandleCreated) BeginInvoke(LoadLogs);
    }

    TabPage SitesPage() {
        var page = new TabPage("허용된 사이트") { Padding = new Padding(10) };
        _sites.Columns.Add("사이트(origin)", 330);
        _sites.Columns.Add("허용한 때", 150);
        _sites.Columns.Add("마지막 사용", 150);
        var revoke = new Button { Text = "선택한 사이트 해제", AutoSize = true };
        // Each selected origin is removed from the config by its first-column text. The list
        // itself is rebuilt only by LoadSites, in answer to AgentConfig.Changed. Because that
        // reload is deferred with BeginInvoke, a rebuild cannot change SelectedItems while this
        // loop runs.
        revoke.Click += (_, _) => {
            foreach(ListViewItem item in _sites.SelectedItems) AgentConfig.Remove(item.Text);
        };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(0, 6, 0, 0) };
        bottom.Controls.Add(revoke);
        bottom.Controls.Add(new Label {
            Text = "해제하면 그 사이트는 다시 허용을 받아야 인쇄할 수 있습니다.",
            AutoSize = true, Padding = new Padding(8, 8, 0, 0), ForeColor = Color.DimGray
        });
        // The fill-docked list is added before the bottom-docked panel. WinForms docks later-added
        // controls first, so the panel takes its strip at the bottom and the list fills what is
        // left.
        page.Controls.Add(_sites);
        page.Controls.Add(bottom);
        return page;
    }

    TabPage LogsPage() {
        var page = new TabPage("인쇄 기록") { Padding = new Padding(10) };
        // Each pair is header text and pixel width. The order must match the eight cells LoadLogs
        // puts in each row.
        foreach(var (name, width) in new[] {
            ("시간", 130), ("사이트", 150), ("보고서", 120), ("프린터", 130),
            ("부수", 40), ("쪽", 40), ("사용자", 70), ("결과", 80)
        }) _logs.Columns.Add(name, width);
        var open = new Button { Text = "기록 파일 열기", AutoSize = true };
        open.Click += (_, _) => {
            // The folder is created first so Explorer has a folder to open even before anything
            // was logged. The /select argument opens it with the log file highlighted, and the
            // quotes keep a path containing spaces as one argument.
            Directory.CreateDirectory(AppPaths.Dir);
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{AppPaths.PrintLog}\"") { UseShellExecute = true });
        };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(0, 6, 0, 0) };
        bottom.Controls.Add(open);
        page.Controls.Add(_logs);
        page.Controls.Add(bottom);
        return page;
    }

    TabPage OptionsPage() {
        var page = new TabPage("설정") { Padding = new Padding(16) };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };

        panel.Controls.Add(new Label {
            Text = "기본 프린터 (사이트가 프린터를 지정하지 않을 때)",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 4)
        });
        // Index 0 is always the placeholder for "no saved printer", so real printer names start at
        // index 1.
        _printer.Items.Add("(Windows 기본 프린터)");
        foreach(var name in Printers.Names()) _printer.Items.Add(name);
        var saved = AgentConfig.Current.DefaultPrinter;
        // A saved printer that no longer exists gives IndexOf -1 and falls back to the
        // placeholder. Because the change handler is attached only afterwards, this fallback does
        // not overwrite the saved name in the config.
        var index = saved == null ? 0 : _printer.Items.IndexOf(saved);
        _printer.SelectedIndex = index < 0 ? 0 : index;
        // Index 0 stores null, meaning use the Windows default; any other index stores that
        // printer's name.
        _printer.SelectedIndexChanged += (_, _) => AgentConfig.Update(c => c.DefaultPrinter = _printer.SelectedIndex <= 0 ? null : (string)_printer.SelectedItem!);
        panel.Controls.Add(_printer);
        _autoStart.Margin = new Padding(0, 20, 0, 0);
        // As with the printer list, the initial value is set before the handler is attached, so
        // opening the window writes nothing.
        _autoStart.Checked = AutoStart.Enabled;
        _autoStart.CheckedChanged += (_, _) => AutoStart.Enabled = _autoStart.Checked;
        panel.Controls.Add(_autoStart);
        _blockVirtual.Margin = new Padding(0, 10, 0, 0);
        _blockVirtual.Checked = AgentConfig.Current.AlwaysBlockVirtual;
        _blockVirtual.CheckedChanged += (_, _) => AgentConfig.Update(c => c.AlwaysBlockVirtual = _blockVirtual.Checked);
        panel.Controls.Add(_blockVirtual);
        panel.Controls.Add(new Label {
            Text = "켜 두면 출력물을 PDF 파일로 빼돌리는 것을 막습니다 (변조 방지 모드).",
            AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(18, 2, 0, 0)
        });
        page.Controls.Add(panel);
        return page;
    }

    TabPage AboutPage() {
        var page = new TabPage("정보") { Padding = new Padding(16) };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        panel.Controls.Add(new Label {
            Text = "CalvoNex Print Agent",
            Font = new Font("Malgun Gothic", 14f, FontStyle.Bold),
            AutoSize = true
        });
        panel.Controls.Add(new Label { Text = $"현재 버전 {Api.Version}", AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
        panel.Controls.Add(_latest);
        panel.Controls.Add(_lastCheck);
        _autoUpdate.Margin = new Padding(0, 10, 0, 0);
        _autoUpdate.Checked = AgentConfig.Current.AutoUpdate;
        _autoUpdate.CheckedChanged += (_, _) => AgentConfig.Update(c => c.AutoUpdate = _autoUpdate.Checked);
        panel.Controls.Add(_autoUpdate);
        var row = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        // Both buttons discard the returned task. The updater reports failures through balloons
        // and its log, and this form learns the outcome through Changed, which calls LoadUpdate.
        _checkNow.Click += (_, _) => _ = _updater.CheckAsync(verbose: true);
        _installNow.Click += (_, _) => _ = _updater.InstallAsync(initiatedByUser: true);
        row.Controls.Add(_checkNow);
        row.Controls.Add(_installNow);
        panel.Controls.Add(row);
        panel.Controls.Add(new Label { Text = $"주소 http://127.0.0.1:{_port} (이 PC 안에서만 접속)", AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
        panel.Controls.Add(new Label { Text = $"설정·기록 폴더 {AppPaths.Dir}", AutoSize = true, Margin = new Padding(0, 6, 0, 0) });
        var link = new LinkLabel { Text = "https://print-agent.example", AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        link.LinkClicked += (_, _) => Process.Start(new ProcessStartInfo("https://print-agent.example") { UseShellExecute = true });
        panel.Controls.Add(link);
        panel.Controls.Add(new Label { Text = "© Example Co., Ltd.", AutoSize = true, Margin = new Padding(0, 12, 0, 0), ForeColor = Color.DimGray });
        page.Controls.Add(panel);
        return page;
    }

    /// <summary>
    /// Refreshes the about tab from the updater; runs at construction and on every updater Changed.
    /// For example, if LatestVersion is greater than Api.Version, the label gets the new-version
    /// mark. If MinVersion is above the running version, the end-of-support warning is appended as
    /// well.
    /// </summary>
    void LoadUpdate() {
        var state = _updater.State;
        var latest = state.LatestVersion ?? "-";
        _latest.Text = _updater.UpdateAvailable == null ? $"최신 버전 {latest}" : $"최신 버전 {latest} (새 버전 있음)";
        if(_updater.Outdated) _latest.Text += " · 지원 종료된 버전입니다. 업데이트하세요";
        _lastCheck.Text = _updater.Checking ? "확인하는 중…"
            : state.LastCheck is { } last ? $"마지막 확인 {last:yyyy-MM-dd HH:mm} · {state.LastResult}"
            : "아직 확인하지 않았습니다";
        // LastOk starts true, so the text turns red only after a check has recorded a failure.
        _lastCheck.ForeColor = state.LastOk ? Color.DimGray : Color.Firebrick;
        // The button is disabled during a check to mirror CheckAsync, which returns at once while
        // another check runs.
        _checkNow.Enabled = !_updater.Checking;
        // 설치가 대기 중이면 창을 닫지 않아도 여기서 바로 설치할 수 있게 한다.
        var pending = _updater.ReadyManifest;
        _installNow.Visible = pending != null;
        // SemVer.Parse formats the version the same way as the downloaded installer's file name
        // and the tray menu item.
        if(pending != null) _installNow.Text = $"업데이트 설치 ({SemVer.Parse(pending.Version)})";
    }

    void LoadSites() {
        _sites.BeginUpdate();
        _sites.Items.Clear();
        // The list is copied before looping so the loop works on a fixed list. The origin must
        // stay in the first column because the revoke button reads it back from item.Text. A site
        // never used shows "-".
        foreach(var o in AgentConfig.Current.Origins.ToList())
            _sites.Items.Add(new ListViewItem([o.Origin, o.AddedAt.ToString("yyyy-MM-dd HH:mm"), o.LastUsed?.ToString("yyyy-MM-dd HH:mm") ?? "-"]));
        _sites.EndUpdate();
    }

    void LoadLogs() {
        _logs.BeginUpdate();
        _logs.Items.Clear();
        // At most 500 entries are shown. The report cell falls back to the job name, then to
        // empty. Any result other than "ok" is coloured red, with the error in brackets when set;
        // e.g. Result "failed" with Error "offline" shows "failed (offline)" in red.
        foreach(var e in PrintLog.Recent(500)) {
            var item = new ListViewItem([
                e.Time.ToString("yyyy-MM-dd HH:mm:ss"), e.Origin, e.Report ?? e.JobName ?? "",
                e.Printer ?? "", e.Copies.ToString(), e.Pages.ToString(), e.User ?? "",
                e.Error == null ? e.Result : $"{e.Result} ({e.Error})"
            ]);
            if(e.Result != "ok") item.ForeColor = Color.Firebrick;
            _logs.Items.Add(item);
        }
        _logs.EndUpdate();
    }
}
