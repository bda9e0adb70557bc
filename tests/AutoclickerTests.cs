using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Another program's window (xev) that records the keys and clicks it receives.
/// </summary>
public sealed class OtherWindow : IDisposable
{
    private readonly Process xev;
    private readonly List<string> lines = new List<string>();
    public readonly string Id;

    public OtherWindow()
    {
        // The window sits at 0,0 with 200x200 pixels, so "mousemove 100 100" lands on it.
        xev = Desktop.Start("xev", "-name OtherWindow -geometry 200x200+0+0 -event keyboard -event button");
        // Lines arrive on another thread while Count reads them, hence the lock; a null line only
        // marks the end of output.
        xev.OutputDataReceived += (sender, e) => { lock (lines) { if (e.Data != null) lines.Add(e.Data); } };
        xev.BeginOutputReadLine();
        // --sync waits until the window exists; if several match, the first id is used.
        Id = Desktop.Run("search --sync --name ^OtherWindow$").Split('\n')[0];
    }

    public int Count(string text)
    {
        lock (lines) { return lines.FindAll(line => line.Contains(text)).Count; }
    }

    public void Dispose()
    {
        xev.Kill();
    }
}

internal static class Desktop
{
    internal static Process Start(string file, string arguments)
    {
        return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    /// <summary>Runs xdotool, for at most ten seconds.</summary>
    internal static string Run(string arguments)
    {
        // timeout ends a hanging xdotool after ten seconds, so one stuck call cannot stall the
        // whole run.
        using (Process process = Start("timeout", "10 xdotool " + arguments))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    /// <summary>Waits until the condition holds or the time is up.</summary>
    internal static bool Until(Func<bool> done, int milliseconds = 3000)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.ElapsedMilliseconds > milliseconds) return false;
            Thread.Sleep(10);
        }
        return true;
    }
}

public sealed class AutoclickerTests : IClassFixture<OtherWindow>, IDisposable
{
    private const string Preferences = @"HKEY_CURRENT_USER\Software\Autoclicker\Preferences";
    private const string Space = "keysym 0x20, space";
    private const string ShiftL = "keysym 0xffe1, Shift_L";
    private const string LeftButton = "button 1, same_screen";
    private readonly OtherWindow other;
    /// <summary>
    /// Field initializers run before the constructor body, so the user's shortcut is read before
    /// SetSaved(null) deletes it.
    /// </summary>
    private readonly object userShortcut = Registry.GetValue(Preferences, "StartStopShortcut", null);
    private readonly List<Form> opened = new List<Form>();

    /// <summary>Every test starts with no saved shortcut; the user's own is put back afterwards.</summary>
    public AutoclickerTests(OtherWindow other)
    {
        this.other = other;
        SetSaved(null);
    }

    public void Dispose()
    {
        opened.ForEach(Close);
        SetSaved(userShortcut);
    }

    /// <summary>Sets the saved value, none for null, and writes it at once: Mono writes it later otherwise.</summary>
    private static void SetSaved(object value)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Autoclicker\Preferences", true))
        {
            // Without the key there is nothing to clear, and nothing is restored either.
            if (key == null) return;
            // false: a missing value is not an error.
            key.DeleteValue("StartStopShortcut", false);
            if (value != null) key.SetValue("StartStopShortcut", value);
            key.Flush();
        }
    }

    /// <summary>The form as Main builds and runs it, on a thread of its own, once it is shown.</summary>
    private AutoclickerForm Open()
    {
        AutoclickerForm form = null;
        ManualResetEvent shown = new ManualResetEvent(false);
        Thread ui = new Thread(delegate()
        {
            // The form is built on the UI thread that runs it, as WinForms needs.
            Image logo = Image.FromStream(typeof(Program).Assembly.GetManifestResourceStream("Autoclicker.Logo.png"));
            form = new AutoclickerForm(Icon.ExtractAssociatedIcon(typeof(Program).Assembly.Location), logo);
            form.Shown += delegate { shown.Set(); };
            Application.Run(form);
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.WaitOne(10000));
        // Listed so Dispose closes it even if the test fails.
        opened.Add(form);
        return form;
    }

    private static void Close(Form form)
    {
        // DoEvents sends Mono's pending X requests, so the window is gone when this returns.
        if (!form.IsDisposed) form.Invoke((MethodInvoker)delegate { form.Close(); Application.DoEvents(); });
    }

    private static void Do(Control control, MethodInvoker action)
    {
        control.Invoke(action);
    }

    private static T Get<T>(AutoclickerForm form, string field)
    {
        // The private field names are looked up by string; renaming a field in AutoclickerForm
        // breaks these tests at run time.
        return (T)typeof(AutoclickerForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private static string Status(AutoclickerForm form)
    {
        // The label belongs to the UI thread, so it is read through Invoke.
        return (string)form.Invoke((Func<string>)(() => Get<Label>(form, "status").Text));
    }

    private static string Shortcut(AutoclickerForm form)
    {
        return (string)form.Invoke((Func<string>)(() => Get<Label>(form, "shortcut").Text));
    }

    private static void Press(AutoclickerForm form, string keys, string status)
    {
        Desktop.Run("key " + keys);
        // On timeout the last status becomes the failure message.
        Assert.True(Desktop.Until(() => Status(form) == status), Status(form));
    }

    /// <summary>Focuses the form's top-level X window, which Mono takes keys from.</summary>
    private static void FocusForm()
    {
        // Depth 1 takes only the top-level window, not child windows with the same name.
        Desktop.Run("search --maxdepth 1 --name ^Taktvio$ windowfocus");
        Thread.Sleep(100);
    }

    private void FocusOther()
    {
        Desktop.Run("windowfocus " + other.Id);
        Thread.Sleep(100);
    }

    /// <summary>What arrives at the other window in that time.</summary>
    private int Received(string text, int milliseconds)
    {
        int before = other.Count(text);
        Thread.Sleep(milliseconds);
        // The difference counts only events that arrive during the sleep, not earlier ones.
        return other.Count(text) - before;
    }

    /// <summary>What arrives at the other window while the keys or the button are held.</summary>
    private int WhileHeld(string press, string release, string text)
    {
        Desktop.Run(press);
        // The pause lets the held state settle before counting starts.
        Thread.Sleep(100);
        int received = Received(text, 400);
        Desktop.Run(release);
        return received;
    }

    [Fact]
    public void Start_OpensTheWindowWithLogoAndTheDefaultShortcut()
    {
        AutoclickerForm form = Open();

        Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
        Assert.NotNull(form.Icon);
        Assert.Equal("Strg + Alt + F10", Shortcut(form));
        Assert.Equal("Bereit", Status(form));
    }

    [Fact]
    public void RepeatKey_SendsTheKeyToTheForegroundWindowUntilStopped()
    {
        AutoclickerForm form = Open();
        FocusOther();

        Do(form, Get<Button>(form, "toggle").PerformClick);
        Assert.Equal("Aktiv", Status(form));
        Assert.InRange(Received(Space, 1000), 10, 26);
        Do(form, Get<Button>(form, "toggle").PerformClick);
        Assert.Equal("Gestoppt", Status(form));
        Assert.Equal(0, Received(Space, 400));
    }

    [Fact]
    public void RepeatClick_ClicksOnlyWhileThePointerIsOverAnotherProgram()
    {
        AutoclickerForm form = Open();
        Do(form, delegate
        {
            Get<CheckBox>(form, "keyboardEnabled").Checked = false;
            Get<CheckBox>(form, "mouseEnabled").Checked = true;
        });
        FocusOther();
        Desktop.Run("mousemove 100 100");

        Do(form, Get<Button>(form, "toggle").PerformClick);
        Assert.InRange(Received(LeftButton, 1000), 10, 26);
        // The pointer now lies over the form's own window; the sleep lets clicks already on the
        // way arrive before counting.
        Desktop.Run("mousemove --window " + form.Handle + " 20 20");
        Thread.Sleep(200);
        Assert.Equal(0, Received("ButtonPress", 500));
    }

    [Fact]
    public void GlobalShortcut_StartsAndStopsTheRun()
    {
        AutoclickerForm form = Open();
        FocusOther();

        Press(form, "ctrl+alt+F10", "Aktiv");
        Assert.NotEqual(0, Received(Space, 300));
        Press(form, "ctrl+alt+F10", "Gestoppt");
    }

    [Fact]
    public void ChangeShortcut_RegistersShowsAndSavesItForTheNextStart()
    {
        AutoclickerForm form = Open();
        Do(form, Get<Button>(form, "editShortcut").PerformClick);
        // The editor takes keys only once the form has the focus.
        FocusForm();

        // Shift stays down a while, as a person holds it: Mono reads the modifiers when it takes the key.
        Press(form, "keydown shift key F9 sleep 0.2 keyup shift", "Tastenkürzel gespeichert.");
        Assert.Equal("Umschalt + F9", Shortcut(form));
        Assert.Equal(Keys.Shift | Keys.F9, ShortcutPreference.Load());
        FocusOther();
        Press(form, "shift+F9", "Aktiv");
        Press(form, "shift+F9", "Gestoppt");
        // Close returns only when the window is gone, so the next Open starts from the saved
        // value.
        Close(form);
        Assert.Equal("Umschalt + F9", Shortcut(Open()));
    }

    [Fact]
    public void ShortcutEdit_CancelsOnEscapeRefusesF12AndKeepsTheCurrentShortcut()
    {
        AutoclickerForm form = Open();
        Button edit = Get<Button>(form, "editShortcut");
        Do(form, edit.PerformClick);
        FocusForm();

        Press(form, "Escape", "Bereit");
        Assert.Equal("Ändern…", (string)form.Invoke((Func<string>)(() => edit.Text)));
        Do(form, edit.PerformClick);
        Press(form, "F12", "Windows reserviert F12. Wähle eine andere Taste.");
        // After the refused F12 the editor is still open and takes the next key.
        Press(form, "ctrl+alt+F10", "Tastenkürzel gespeichert.");
        Assert.Equal("Strg + Alt + F10", Shortcut(form));
        Assert.Equal(Keys.Control | Keys.Alt | Keys.F10, ShortcutPreference.Load());
    }

    [Fact]
    public void SavedShortcut_TakenByAnotherProgram_FallsBackAndSaysSo()
    {
        ShortcutPreference.Save(Keys.Control | Keys.Alt | Keys.F10);
        // A second instance registers Ctrl+Alt+F10 first, so this form has to fall back.
        using (Process holder = Desktop.Start("mono", Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "Autoclicker.exe")))
        {
            try
            {
                // Waits until the other instance's window exists before opening this one.
                Desktop.Run("search --sync --name ^Taktvio$");
                AutoclickerForm form = Open();

                Assert.Equal("Strg + Alt + F11", Shortcut(form));
                Assert.Equal("Das gespeicherte Tastenkürzel ist belegt.", Status(form));
            }
            finally
            {
                holder.Kill();
            }
        }
    }

    [Fact]
    public void Start_IsRefusedWithNothingEnabledOrWithThePlainShortcutAsTheKey()
    {
        ShortcutPreference.Save(Keys.F9);
        AutoclickerForm form = Open();
        FocusOther();
        Do(form, delegate { Get<CheckBox>(form, "keyboardEnabled").Checked = false; });

        Press(form, "F9", "Aktiviere Tastatur oder Maus.");
        Do(form, delegate
        {
            Get<CheckBox>(form, "keyboardEnabled").Checked = true;
            Get<ComboBox>(form, "keyboardKey").SelectedIndex = Get<ComboBox>(form, "keyboardKey").FindStringExact("F9");
        });
        Press(form, "F9", "Wähle eine andere Wiederholungstaste oder ein anderes Kürzel.");
    }

    [Theory]
    [InlineData(Keys.A | Keys.Control, true)]
    [InlineData(Keys.Escape | Keys.Shift, true)]
    [InlineData(Keys.Escape, false)]
    [InlineData(Keys.F12 | Keys.Alt, false)]
    [InlineData(Keys.ControlKey | Keys.Control, false)]
    [InlineData(Keys.LButton, false)]
    [InlineData((Keys)0xFF, false)]
    [InlineData(Keys.A | (Keys)0x80000, false)]
    public void IsBindable_AllowsOnlyRealKeysWithShiftControlAndAlt(Keys shortcut, bool bindable)
    {
        Assert.Equal(bindable, ShortcutPreference.IsBindable(shortcut));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("131193")]
    [InlineData((int)Keys.F12)]
    public void Load_TakesAMissingTextOrUnbindableValueAsNone(object stored)
    {
        // null leaves the value deleted, as the constructor left it.
        if (stored != null) Registry.SetValue(Preferences, "StartStopShortcut", stored);

        Assert.Equal(Keys.None, ShortcutPreference.Load());
    }

    [Fact]
    public void RepeatRun_SendsNothingWhileOwnWindowIsForegroundOrTheInputIsHeld()
    {
        AutoclickerForm form = Open();
        // Shift_L repeats as the key of the shortcut Ctrl+Alt+Shift_L; held, it does not auto-repeat.
        using (RepeatRun run = new RepeatRun(Keys.LShiftKey, Keys.LButton, Keys.Control | Keys.Alt | Keys.LShiftKey, 50, 50, delegate { }))
        {
            Desktop.Run("mousemove 100 100 windowfocus " + form.Handle);
            run.Start();
            // The form's own window is in the foreground, so not even the click is sent.
            Assert.Equal(0, Received("ButtonPress", 400));
            FocusOther();
            // Holding the shortcut's modifiers holds the run back, as does holding the key or the
            // button below.
            Assert.Equal(0, WhileHeld("keydown ctrl+alt", "keyup ctrl+alt", ShiftL));
            Assert.Equal(0, WhileHeld("keydown shift", "keyup shift", ShiftL));
            Assert.Equal(0, WhileHeld("mousedown 1", "mouseup 1", "ButtonPress"));
            int clicks = other.Count("ButtonPress");
            Assert.NotEqual(0, Received(ShiftL, 400));
            Assert.True(other.Count("ButtonPress") > clicks);
        }
    }

    [Fact]
    public void RepeatRun_EndsWithAMessageWhenInputIsBlocked()
    {
        FocusOther();
        string failure = null;
        using (RepeatRun run = new RepeatRun(Keys.Play, Keys.None, Keys.None, 10, 10, (failed, message) => failure = message))
        {
            run.Start();
            Assert.True(Desktop.Until(() => failure != null));
        }
        Assert.Equal("Windows hat die Eingabe blockiert.", failure);
    }

    [Fact]
    public void AdvanceDeadline_KeepsTheGridSkipsMissedPressesAndSlowsWhilePaused()
    {
        MethodInfo advance = typeof(RepeatRun).GetMethod("AdvanceDeadline", BindingFlags.NonPublic | BindingFlags.Static);
        Func<long, long, long, bool, long> next = (deadline, interval, now, paused) => (long)advance.Invoke(null, new object[] { deadline, interval, now, paused });
        // 32 ms in Stopwatch ticks, the unit of the deadlines.
        long pause = 32 * Stopwatch.Frequency / 1000;

        // Deadline 1000 and interval 100: at 1050 the next press is due at 1100, still on the
        // grid.
        Assert.Equal(1100, next(1000, 100, 1050, false));
        // At 1250 the grid point 1100 has passed, so the missed presses are skipped and the next
        // one is due at 1250 + 100.
        Assert.Equal(1350, next(1000, 100, 1250, false));
        // While paused the next check comes 32 ms after now, whatever the interval.
        Assert.Equal(1050 + pause, next(1000, 10, 1050, true));
    }
}
