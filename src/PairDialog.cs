/*
 * Shows a confirmation window asking whether the given origin may print straight to this PC's
 * printers. The dialog result is Yes only when Allow is clicked. Deny, Escape or the countdown
 * reaching zero give No. A one-second WinForms timer starts when the window is first shown and
 * counts the remaining seconds down on the Deny button. At zero it sets No and closes the form,
 * and the timer is disposed when the form closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CalvoNex.Agent;

/// <summary>
/// 사이트의 바로 인쇄 허용 여부를 묻는 사용자 확인 다이얼로그.
/// 기본 포커스는 [거부], 제한시간 이내 미응답 시 자동 거절한다.
/// </summary>
public sealed class PairDialog : Form
{
    /// <summary>
    /// The WinForms timer raises Tick on the UI thread, so the handler can update the button text
    /// and close the form directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    private int _left;
    private readonly Button _deny;

    public PairDialog(string origin, TimeSpan timeout)
    {
        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        // Fractional seconds are truncated, so 29.9 seconds gives 29; a timeout under one second
        // gives 0, and the first tick takes it to -1 and closes.
        _left = (int)timeout.TotalSeconds;

        Text = "CalvoNex Print Agent";
        Icon = TrayApp.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // TopMost keeps the prompt above the browser window that triggered it.
        TopMost = true;
        ShowInTaskbar = true;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Malgun Gothic", 9.5f);
        ClientSize = new Size(440, 210);

        var title = new Label
        {
            Text = "이 사이트에서 바로 인쇄를 허용할까요?",
            Font = new Font("Malgun Gothic", 12f, FontStyle.Bold),
            AutoSize = false,
            Location = new Point(20, 18),
            Size = new Size(400, 28)
        };

        var originBox = new TextBox
        {
            Text = origin,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 11f),
            Location = new Point(20, 54),
            Size = new Size(400, 26),
            TabStop = false
        };

        var warn = new Label
        {
            Text = (origin.StartsWith("http://")
                && !origin.StartsWith("http://localhost")
                && !origin.StartsWith("http://127.0.0.1")
                    ? "⚠ 암호화되지 않은(http) 사이트입니다. 내부망 주소가 맞는지 확인하세요.\n"
                    : "")
                + "허용하면 이 사이트가 인쇄 대화 상자 없이 이 PC 의 프린터로 출력할 수 있습니다. "
                + "설정에서 언제든 해제할 수 있습니다.",
            AutoSize = false,
            Location = new Point(20, 88),
            Size = new Size(400, 64),
            ForeColor = origin.StartsWith("http://")
                && !origin.StartsWith("http://localhost")
                && !origin.StartsWith("http://127.0.0.1")
                ? Color.DarkRed
                : SystemColors.ControlText
        };

        // A button's DialogResult closes a modal form with that value when clicked, so no click
        // handlers are needed.
        var allow = new Button
        {
            Text = "허용",
            Location = new Point(228, 162),
            Size = new Size(92, 32),
            DialogResult = DialogResult.Yes
        };
        _deny = new Button
        {
            Text = "거부",
            Location = new Point(328, 162),
            Size = new Size(92, 32),
            DialogResult = DialogResult.No
        };

        Controls.AddRange([title, originBox, warn, allow, _deny]);
        AcceptButton = null; // 기본(Enter) 동작은 거부 — 일부러 지정하지 않음
        // Escape maps to Deny.
        CancelButton = _deny;
        // Focus starts on Deny, so pressing Enter or Space on the focused button denies.
        ActiveControl = _deny;
        UpdateDenyText();

        _timer.Tick += (_, _) =>
        {
            // Pre-decrement with a 30-second timeout: the button shows 30 at first, 29 after the
            // first tick, and the 30th tick closes with No.
            if (--_left <= 0)
            {
                DialogResult = DialogResult.No;
                Close();
                return;
            }
            UpdateDenyText();
        };
        // The countdown starts on Shown rather than in the constructor, so time is not spent
        // before the window is visible; Activate brings it to the foreground.
        Shown += (_, _) =>
        {
            _timer.Start();
            Activate();
        };
        FormClosed += (_, _) => _timer.Dispose();
    }

    private void UpdateDenyText() => _deny.Text = $"거부 ({_left})";
}
