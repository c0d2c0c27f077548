using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using G_Mouse_Macro;
using G_Mouse_Macro.Core;
using G_Mouse_Macro.I18n;
using Xunit;

namespace GMacro.Tests;

public class SessionTests
{
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    // Mono's Windows Forms hands every awaited continuation to the thread that made its first control,
    // as the program's one UI thread: so every test that makes a control runs on this one thread.
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true }.Start();
        return work;
    }

    internal static void OnUiThread(Action test)
    {
        ExceptionDispatchInfo? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { test(); }
            catch (Exception e) { failure = ExceptionDispatchInfo.Capture(e); }
            done.Set();
        });
        done.Wait();
        failure?.Throw();
    }

    [Fact]
    public void TrayToggleLogsOnAndOffAndChangesTheTrayText() => OnUiThread(() =>
    {
        using var form = new MainForm([]);
        form.Show();
        var icon = Field<NotifyIcon>(Field<TrayManager>(form, "_tray"), "_tray");
        var log = Field<ListBox>(form, "_log");
        var toggle = icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == Strings.TrayToggle);

        toggle.PerformClick();
        Application.DoEvents();
        Assert.Equal(Strings.TrayStatusEnabled, icon.Text);
        toggle.PerformClick();
        Application.DoEvents();
        Assert.Equal(Strings.TrayStatusDisabled, icon.Text);
        Assert.Equal(2, log.Items.Count);
        Assert.Matches(@"^\[\d\d:\d\d:\d\d\] " + Strings.DiagMacroOn + "$", (string)log.Items[0]);
        Assert.EndsWith(Strings.DiagMacroOff, (string)log.Items[1]);
    });

    [Fact]
    public void ActiveTimeCountsTriggerIntervalsAndSwitchingOffClosesTheRunningOne()
    {
        var stats = new SessionStats();
        stats.RecordTriggerStart("");
        Thread.Sleep(30);
        stats.RecordTriggerStop();
        var stopped = stats.TotalActiveTime;
        Assert.True(stopped >= TimeSpan.FromMilliseconds(30));
        Thread.Sleep(30);
        Assert.Equal(stopped, stats.TotalActiveTime);

        stats.RecordTriggerStart("AK");
        Thread.Sleep(30);
        var running = stats.TotalActiveTime;
        Thread.Sleep(30);
        Assert.True(stats.TotalActiveTime > running, "reading the total closed the running interval");
        stats.RecordToggle(false);
        var off = stats.TotalActiveTime;
        Thread.Sleep(30);
        Assert.Equal(off, stats.TotalActiveTime);
        Assert.EndsWith(Strings.DiagTriggerActive, stats.Entries[0]);
        Assert.EndsWith(Strings.DiagTriggerWeaponPrefix + "AK", stats.Entries[1]);
    }

    [Fact]
    public void LogKeepsTheNewest300AndResetLeavesOneNotifiedLine()
    {
        var stats = new SessionStats();
        var notified = new List<string>();
        stats.EntryAdded += notified.Add;
        for (var i = 0; i < 301; i++) stats.RecordToggle(i % 2 == 0);
        Assert.Equal(300, stats.Entries.Count);
        Assert.EndsWith(Strings.DiagMacroOff, stats.Entries[0]);
        Assert.Equal(notified[notified.Count - 1], stats.Entries[299]);

        stats.RecordTriggerStart("");
        stats.Reset();
        Assert.EndsWith(Strings.DiagSessionReset, Assert.Single(stats.Entries));
        Assert.Equal(notified[notified.Count - 1], stats.Entries[0]);
        Assert.Equal((0, 0, TimeSpan.Zero), (stats.ToggleCount, stats.TriggerCount, stats.TotalActiveTime));
    }

    [Fact]
    public void TrayStatusAddsABlankExtraWithoutSeparatorAndDisposeHidesTheIcon() => OnUiThread(() =>
    {
        var tray = new TrayManager(SystemIcons.Application, "G-Macro");
        var icon = Field<NotifyIcon>(tray, "_tray");
        tray.SetStatus(true, " ");
        Assert.Equal(Strings.TrayStatusEnabled, icon.Text);
        tray.SetStatus(false, "AK");
        Assert.Equal(Strings.TrayStatusDisabled + Strings.DashJoin + "AK", icon.Text);
        tray.Dispose();
        Assert.False(icon.Visible);
    });
}
