/*
 * Runs the tray application. The constructor starts the local HTTP server over the Ports list,
 * passes the bound port to Api, creates the updater, builds the tray menu and starts update
 * checks. Work requested from other threads is posted to the saved UI SynchronizationContext so it
 * runs on the UI thread. That includes site approval prompts, balloons, opening settings, and exit
 * for update. One settings form is kept and reused while it is not disposed, and exiting disposes
 * the updater, server and icon before the message loop ends.
 */
namespace CalvoNex.Agent;

/// <summary>
/// 트레이 앱의 수명 주기를 맡는다. 로컬 서버와 업데이트 확인을 띄우고,
/// 트레이 메뉴·설정 창·사이트 허용 확인 창은 UI 스레드에서 연다.
/// </summary>
public sealed class TrayApp : ApplicationContext, IPairPrompt, IUpdateHost {
    public static readonly Icon AppIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? SystemIcons.Application;
    public static readonly int[] Ports = [18731, 18732, 18733, 18734, 18735];
    readonly NotifyIcon _icon = new();
    readonly HttpServer _server;
    readonly Api _api;
    readonly Updater _updater;
    readonly SynchronizationContext _ui;
    readonly ToolStripMenuItem _installItem = new() { Visible = false };
    SettingsForm? _settings;

    public TrayApp(SynchronizationContext ui, bool allowPrintToFile, bool showSettings, Uri manifestUrl, Updater.OverrideKind urlKind, bool checkNow) {
        _ui = ui;
        _api = new Api(this, allowPrintToFile);
        _server = new HttpServer(_api.Handle);
        // The server must start before Port is read; the bound port goes to Api, the tooltip and
        // each settings form.
        _server.Start(Ports);
        _api.Port = _server.Port;
        _updater = new Updater(this, manifestUrl, urlKind);

        _icon.Icon = AppIcon;
        _icon.Text = $"CalvoNex Print Agent {Api.Version} (127.0.0.1:{_server.Port})";
        var menu = new ContextMenuStrip();
        menu.Items.Add(new ToolStripMenuItem($"CalvoNex Print Agent {Api.Version}") { Enabled = false });
        _installItem.Click += (_, _) => _ = _updater.InstallAsync(initiatedByUser: true);
        menu.Items.Add(_installItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("설정…", null, (_, _) => ShowSettings(2));
        menu.Items.Add("허용된 사이트…", null, (_, _) => ShowSettings(0));
        menu.Items.Add("인쇄 기록…", null, (_, _) => ShowSettings(1));
        menu.Items.Add("정보·업데이트…", null, (_, _) => ShowSettings(3));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("종료", null, (_, _) => ExitThread());
        _icon.ContextMenuStrip = menu;
        _icon.DoubleClick += (_, _) => ShowSettings(0);
        // Only when an installer is ready does a balloon click open the about tab; other balloons,
        // such as print notices, do nothing when clicked.
        _icon.BalloonTipClicked += (_, _) => { if(_updater.ReadyInstaller != null) ShowSettings(3); };
        _icon.Visible = true;
        // Changed can fire on timer or worker threads, so the menu refresh is posted to the UI
        // thread.
        _updater.Changed += () => _ui.Post(_ => RefreshUpdateItem(), null);
        _updater.Start(checkNow);
        if(urlKind != Updater.OverrideKind.None) Updater.Log("update_url_override", null, $"{urlKind}: {manifestUrl}");
        if(showSettings) ShowSettings();
    }

    void RefreshUpdateItem() {
        var pending = _updater.ReadyManifest;
        _installItem.Visible = pending != null;
        if(pending != null) _installItem.Text = $"업데이트 설치 ({SemVer.Parse(pending.Version)})";
    }

    /// <summary>
    /// Callable from any thread. An existing open form is restored, switched to the tab and
    /// activated rather than opening a second one.
    /// </summary>
    public void ShowSettings(int tab = 0) => _ui.Post(_ => {
        if(_settings is { IsDisposed: false }) {
            _settings.SelectTab(tab);
            _settings.WindowState = FormWindowState.Normal;
            _settings.Activate();
        } else {
            _settings = new SettingsForm(_server.Port, tab, _updater);
            _settings.Show();
            _settings.Activate();
        }
    }, null);

    public void CheckForUpdateNow() => _ = _updater.CheckAsync(verbose: true);

    public Task<bool> AskAsync(string origin, TimeSpan timeout) {
        // RunContinuationsAsynchronously keeps the awaiting request code from running inline on
        // the UI thread when the result is set.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ui.Post(_ => {
            try {
                _icon.ShowBalloonTip(8000, "인쇄 허용 요청", $"{origin} 에서 바로 인쇄를 요청했습니다.", ToolTipIcon.Info);
                using var prompt = new PairDialog(origin, timeout);
                // Only DialogResult.Yes allows the site; any other result, such as closing the
                // dialog, gives false.
                tcs.TrySetResult(prompt.ShowDialog() == DialogResult.Yes);
            } catch(Exception e) {
                // A failure while showing the prompt reaches the awaiting caller as an exception
                // instead of leaving the task unfinished.
                tcs.TrySetException(e);
            }
        }, null);
        return tcs.Task;
    }

    public void Notify(string message) => _ui.Post(_ => {
        // Long messages are cut to their first 200 characters, e.g. a 250-character message loses
        // its last 50.
        var text = message.Length > 200 ? message[..200] : message;
        _icon.ShowBalloonTip(3000, "인쇄 보냄", text, ToolTipIcon.None);
    }, null);

    public void Balloon(string title, string text) => _ui.Post(_ => _icon.ShowBalloonTip(6000, title, text, ToolTipIcon.Info), null);

    /// <summary>
    /// The settings form is closed before ExitThread, which ends the message loop through
    /// ExitThreadCore.
    /// </summary>
    public void ExitForUpdate() => _ui.Post(_ => {
        if(_settings is { IsDisposed: false }) _settings.Close();
        ExitThread();
    }, null);

    /// <summary>
    /// The updater's timers are stopped and the server closed before the icon is hidden and
    /// disposed, so the icon leaves the tray when the app ends.
    /// </summary>
    protected override void ExitThreadCore() {
        _updater.Dispose();
        _server.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        base.ExitThreadCore();
    }
}
