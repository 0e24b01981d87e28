/*
 * Drives SettingsForm on the tray's UI thread by finding its controls in the control tree and
 * changing them. It then checks what ends up in AgentConfig, the config file, the Run registry key
 * and the log tab. The last theory opens a real HttpServer on a free port and sends raw bytes over
 * TCP to check the status line for a malformed, a chunked and an oversized request.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.Win32;

namespace CalvoNex.Agent.Tests;

[Collection("tray")]
public sealed class SettingsTests(Tray tray)
{
    /// <summary>
    /// Opens the form, runs act and closes the form, all within one UI call.
    /// </summary>
    T With<T>(Func<SettingsForm, T> act) => tray.OnUi(() =>
    {
        using var form = new SettingsForm(Calls.Port, 0, Updater.Instance!);
        form.Show();
        try { return act(form); }
        finally { form.Close(); }
    });

    [Fact]
    public void The_sites_tab_revokes_the_selected_sites()
    {
        AgentConfig.Approve(Calls.Site);
        AgentConfig.Approve(Calls.Other);
        With(form =>
        {
            // The first ListView is the sites list; selecting one site and clicking the revoke
            // button removes only that site.
            var sites = Tray.All(form).OfType<ListView>().First();
            sites.Items.Cast<ListViewItem>().First(i => i.Text == Calls.Site).Selected = true;
            Tray.All(form).OfType<Button>().First(b => b.Text == "선택한 사이트 해제").PerformClick();
            return 0;
        });
        Assert.Null(AgentConfig.Find(Calls.Site));
        Assert.NotNull(AgentConfig.Find(Calls.Other));
        // The closing quote makes this check look for the site as a whole JSON string value in the
        // saved file.
        Assert.DoesNotContain(Calls.Site + "\"", File.ReadAllText(AppPaths.Config));
    }

    [Fact]
    public void The_options_tab_keeps_its_switches_in_agent_json_and_the_registry()
    {
        With(form =>
        {
            // The changes are saved as they are made, with no OK click, because the form is closed
            // right after act returns.
            var printer = Tray.All(form).OfType<ComboBox>().First();
            printer.SelectedItem = "Microsoft_Print_to_PDF";
            Tray.All(form).OfType<CheckBox>().First(c => c.Text.StartsWith("가상 프린터")).Checked = true;
            Tray.All(form).OfType<CheckBox>().First(c => c.Text.StartsWith("Windows 시작")).Checked = true;
            return 0;
        });
        var saved = File.ReadAllText(AppPaths.Config);
        Assert.Contains("\"defaultPrinter\": \"Microsoft_Print_to_PDF\"", saved);
        Assert.Contains("\"alwaysBlockVirtual\": true", saved);
        // Autostart writes the quoted executable path followed by --background under the current
        // user's Run key.
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.EndsWith("\" --background", (string)run!.GetValue(AutoStart.ValueName)!);

        With(form =>
        {
            // Index 0 of the printer list clears the default printer back to null.
            Tray.All(form).OfType<ComboBox>().First().SelectedIndex = 0;
            Tray.All(form).OfType<CheckBox>().First(c => c.Text.StartsWith("가상 프린터")).Checked = false;
            Tray.All(form).OfType<CheckBox>().First(c => c.Text.StartsWith("Windows 시작")).Checked = false;
            return 0;
        });
        Assert.Null(AgentConfig.Current.DefaultPrinter);
        Assert.False(AgentConfig.Current.AlwaysBlockVirtual);
        Assert.False(AutoStart.Enabled);
    }

    [Fact]
    public void The_log_tab_shows_new_entries_as_they_land()
    {
        var form = tray.OnUi(() => { var f = new SettingsForm(Calls.Port, 1, Updater.Instance!); f.Show(); return f; });
        try
        {
            // The entry is appended while the form is open; the loop polls up to 50 times, 50 ms
            // apart, until the top row of the second ListView shows it.
            PrintLog.Append(new PrintLogEntry(DateTimeOffset.Now, "live1", Calls.Site, "실시간", "n", "Office", 1, 3, "kim", "ok"));
            string? first = null;
            for (int i = 0; i < 50 && first != "실시간"; i++, Thread.Sleep(50))
                first = tray.OnUi(() => Tray.All(form).OfType<ListView>().ElementAt(1).Items[0].SubItems[2].Text);
            Assert.Equal("실시간", first);
        }
        finally { tray.OnUi(() => { form.Close(); return 0; }); }
    }

    [Theory]
    [InlineData("GARBAGE\r\n\r\n", "400")]
    [InlineData("POST /v1/print HTTP/1.1\r\nHost: x\r\nTransfer-Encoding: chunked\r\n\r\n", "411")]
    [InlineData("POST /v1/print HTTP/1.1\r\nHost: x\r\nContent-Length: 67108865\r\n\r\n", "413")]
    public async Task The_server_refuses_malformed_chunked_and_oversized_requests(string request, string status)
    {
        using var server = new HttpServer(Calls.Api(tray).Handle);
        // Binds the first free port from 18900 to 18999.
        server.Start(Enumerable.Range(18900, 100));
        using var client = new TcpClient("127.0.0.1", server.Port);
        var stream = client.GetStream();
        var bytes = Encoding.ASCII.GetBytes(request);
        await stream.WriteAsync(bytes, 0, bytes.Length);
        // Only the status line is read: 400 for a garbage request line, 411 for a chunked body,
        // and 413 for a length one byte over 64 MiB.
        var answer = await new StreamReader(stream).ReadLineAsync();
        Assert.StartsWith($"HTTP/1.1 {status} ", answer);
    }
}
