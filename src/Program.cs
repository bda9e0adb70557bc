using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Native.SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using (Stream logoStream = typeof(Program).Assembly.GetManifestResourceStream("Autoclicker.Logo.png"))
        using (Image logo = Image.FromStream(logoStream))
        using (Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
        using (AutoclickerForm form = new AutoclickerForm(icon, logo))
        {
            Application.Run(form);
        }
    }
}
internal sealed class AutoclickerForm : Form
{
    private static readonly Color Ink = Color.FromArgb(26, 32, 44);
    private static readonly Color Muted = Color.FromArgb(77, 87, 105);
    private static readonly Color Blue = Color.FromArgb(29, 75, 184);
    private const int HotkeyMessage = 0x0312;
    private const Keys DefaultShortcut = Keys.F10 | Keys.Control | Keys.Alt;
    private const Keys FallbackShortcut = Keys.F11 | Keys.Control | Keys.Alt;
    private readonly CheckBox keyboardEnabled;
    private readonly CheckBox mouseEnabled;
    private readonly ComboBox keyboardKey;
    private readonly ComboBox mouseButton;
    private readonly NumericUpDown keyboardInterval;
    private readonly NumericUpDown mouseInterval;
    private readonly Button toggle;
    private readonly Button editShortcut;
    private readonly Label shortcut;
    private readonly Label status;
    private int hotkeyId;
    private Keys registeredShortcut;
    private Keys pendingShortcut;
    private bool editingShortcut;
    private RepeatRun run;

    public AutoclickerForm(Icon icon, Image logo)
    {
        Text = "Taktvio";
        Icon = icon;
        Font = SystemFonts.MessageBoxFont;
        ForeColor = Ink;
        BackColor = Color.FromArgb(248, 249, 252);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        KeyPreview = true;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(456, 318);
        Controls.Add(new PictureBox
        {
            Image = logo,
            Location = new Point(21, 15),
            Size = new Size(46, 46),
            SizeMode = PictureBoxSizeMode.Zoom,
            TabStop = false
        });

        Label title = AddLabel("Taktvio", 76, 25);
        title.Font = new Font(Font.FontFamily, 15F, FontStyle.Bold);
        AddLabel("Intervall (ms)", 335, 78).ForeColor = Muted;
        keyboardEnabled = AddCheckBox("Tastatur", 105, true);
        keyboardKey = AddChoices("Tastaturtaste", KeyboardChoices(), 103);
        keyboardInterval = AddInterval("Tastaturintervall in Millisekunden", 103);
        mouseEnabled = AddCheckBox("Maus", 146, false);
        mouseButton = AddChoices("Maustaste", new Choice[] {
            new Choice("Linke Maustaste", Keys.LButton),
            new Choice("Rechte Maustaste", Keys.RButton),
            new Choice("Mittlere Maustaste", Keys.MButton)
        }, 144);
        mouseInterval = AddInterval("Mausintervall in Millisekunden", 144);
        Controls.Add(new Panel
        {
            BackColor = Color.FromArgb(218, 223, 233),
            Location = new Point(24, 186),
            Size = new Size(408, 1),
            TabStop = false
        });
        toggle = new Button
        {
            Text = "Start",
            Location = new Point(24, 207),
            Size = new Size(114, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Blue,
            ForeColor = Color.White
        };
        toggle.FlatAppearance.BorderSize = 0;
        toggle.Click += delegate { Toggle(); };
        Controls.Add(toggle);
        shortcut = AddLabel("", 154, 216);
        shortcut.ForeColor = Muted;
        shortcut.AutoSize = false;
        shortcut.AutoEllipsis = true;
        shortcut.Size = new Size(181, 20);
        editShortcut = new Button
        {
            Text = "Ändern…",
            AccessibleName = "Tastenkürzel für Start und Stopp ändern",
            Location = new Point(344, 207),
            Size = new Size(88, 34)
        };
        editShortcut.Click += delegate
        {
            if (editingShortcut)
            {
                FinishShortcutEdit("Bereit");
            }
            else
            {
                editingShortcut = true;
                status.Text = "Drücke eine Taste oder Kombination. Esc bricht ab.";
                RefreshControls();
                editShortcut.Focus();
            }
        };
        Controls.Add(editShortcut);

        status = AddLabel("Bereit", 24, 257);
        Label help = AddLabel("Wechsle zum Zielfenster. Mausklicks folgen dem Mauszeiger.", 24, 284);
        help.ForeColor = Muted;
        keyboardEnabled.CheckedChanged += delegate { RefreshControls(); };
        mouseEnabled.CheckedChanged += delegate { RefreshControls(); };
        RefreshControls();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A saved shortcut is tried first; if it is missing or taken, the default and then the
        // fallback are tried, and the label may show none if all fail.
        Keys saved = ShortcutPreference.Load();
        if (saved != Keys.None && TryRegisterShortcut(saved))
        {
            UpdateShortcutLabel();
            return;
        }
        if (!TryRegisterShortcut(DefaultShortcut))
        {
            TryRegisterShortcut(FallbackShortcut);
        }
        if (saved != Keys.None)
        {
            status.Text = "Das gespeicherte Tastenkürzel ist belegt.";
        }
        UpdateShortcutLabel();
    }

    /// <summary>
    /// The hotkey belongs to this window handle, so it is released before the handle goes away, and
    /// the run is stopped before that.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        EndRun();
        if (hotkeyId != 0)
        {
            Native.UnregisterHotKey(Handle, hotkeyId);
            hotkeyId = 0;
            registeredShortcut = Keys.None;
        }
        base.OnHandleDestroyed(e);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        if (editingShortcut)
        {
            FinishShortcutEdit("Bereit");
        }
        base.OnDeactivate(e);
    }

    /// <summary>
    /// While editing, every key is swallowed so it does not reach the buttons; the first bindable
    /// combination is held until its key is released in OnKeyUp.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        if (!editingShortcut)
        {
            return base.ProcessCmdKey(ref message, keyData);
        }
        if (keyData == Keys.Escape)
        {
            FinishShortcutEdit("Bereit");
        }
        else if (pendingShortcut == Keys.None)
        {
            if (ShortcutPreference.IsBindable(keyData))
            {
                pendingShortcut = keyData;
            }
            else if ((keyData & Keys.KeyCode) == Keys.F12)
            {
                status.Text = "Windows reserviert F12. Wähle eine andere Taste.";
            }
        }
        return true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Only the release of the main key of the pending combination confirms it, so modifiers
        // pressed first do not end the edit.
        if (editingShortcut && pendingShortcut != Keys.None && e.KeyCode == (pendingShortcut & Keys.KeyCode))
        {
            Keys selected = pendingShortcut;
            pendingShortcut = Keys.None;
            e.Handled = true;
            SelectShortcut(selected);
        }
        base.OnKeyUp(e);
    }

    protected override void WndProc(ref Message message)
    {
        // The hotkey is consumed by the system, so while editing, pressing the current hotkey
        // arrives here and keeps it as the choice.
        if (message.Msg == HotkeyMessage && hotkeyId != 0 && message.WParam.ToInt32() == hotkeyId)
        {
            if (editingShortcut)
            {
                SelectShortcut(registeredShortcut);
            }
            else
            {
                Toggle();
            }
            return;
        }
        base.WndProc(ref message);
    }

    private bool TryRegisterShortcut(Keys candidate)
    {
        // Re-registering the same combination would fail because it is already held by this
        // window, so it counts as success.
        if (candidate == registeredShortcut)
        {
            return true;
        }
        // Ids alternate between 1 and 2 so the new hotkey is registered before the old one is
        // released; if registration fails, the previous hotkey stays active.
        int nextId = hotkeyId == 1 ? 2 : 1;
        // The low 16 bits of Keys are the virtual-key code; the modifier bits are passed
        // separately as flags.
        if (!Native.RegisterHotKey(Handle, nextId, Native.HotkeyFlags(candidate), (uint)(candidate & Keys.KeyCode)))
        {
            return false;
        }
        if (hotkeyId != 0)
        {
            Native.UnregisterHotKey(Handle, hotkeyId);
        }
        hotkeyId = nextId;
        registeredShortcut = candidate;
        return true;
    }

    private void SelectShortcut(Keys candidate)
    {
        if (!TryRegisterShortcut(candidate))
        {
            status.Text = "Das Tastenkürzel ist belegt. Wähle ein anderes.";
            return;
        }
        UpdateShortcutLabel();
        FinishShortcutEdit(ShortcutPreference.Save(candidate)
            ? "Tastenkürzel gespeichert."
            : "Tastenkürzel gilt bis zum Schließen der App.");
    }

    private void FinishShortcutEdit(string message)
    {
        pendingShortcut = Keys.None;
        editingShortcut = false;
        status.Text = message;
        RefreshControls();
    }

    private void UpdateShortcutLabel()
    {
        if (registeredShortcut == Keys.None)
        {
            shortcut.Text = "Kein Tastenkürzel";
            return;
        }
        List<string> parts = new List<string>();
        if ((registeredShortcut & Keys.Control) != 0) parts.Add("Strg");
        if ((registeredShortcut & Keys.Alt) != 0) parts.Add("Alt");
        if ((registeredShortcut & Keys.Shift) != 0) parts.Add("Umschalt");
        Keys key = registeredShortcut & Keys.KeyCode;
        // Uses the same names as the keyboard list where the key is one of them, otherwise the
        // converter's text.
        Choice choice = Array.Find(KeyboardChoices(), delegate(Choice item) { return item.Key == key; });
        parts.Add(choice == null ? new KeysConverter().ConvertToString(key) : choice.Name);
        shortcut.Text = string.Join(" + ", parts.ToArray());
    }

    private void Toggle()
    {
        if (run != null)
        {
            EndRun();
            status.Text = "Gestoppt";
        }
        else
        {
            if (!keyboardEnabled.Checked && !mouseEnabled.Checked)
            {
                status.Text = "Aktiviere Tastatur oder Maus.";
                return;
            }
            Keys keyboard = keyboardEnabled.Checked ? ((Choice)keyboardKey.SelectedItem).Key : Keys.None;
            // Repeating the hotkey's own key with no modifiers would toggle the run with every
            // press, so this pairing is refused.
            if (keyboard != Keys.None && keyboard == registeredShortcut)
            {
                status.Text = "Wähle eine andere Wiederholungstaste oder ein anderes Kürzel.";
                return;
            }
            Keys mouse = mouseEnabled.Checked ? ((Choice)mouseButton.SelectedItem).Key : Keys.None;
            run = new RepeatRun(keyboard, mouse, registeredShortcut, (int)keyboardInterval.Value, (int)mouseInterval.Value, OnRunFailed);
            status.Text = "Aktiv";
            run.Start();
        }
        RefreshControls();
    }

    private void EndRun()
    {
        if (run != null)
        {
            run.Dispose();
            run = null;
        }
    }

    /// <summary>
    /// Runs on the worker thread, so the form is updated through BeginInvoke; the reference check
    /// ignores failures of a run that was already replaced or stopped.
    /// </summary>
    private void OnRunFailed(RepeatRun failedRun, string message)
    {
        try
        {
            BeginInvoke((MethodInvoker)(delegate
            {
                if (ReferenceEquals(run, failedRun))
                {
                    EndRun();
                    status.Text = message;
                    RefreshControls();
                }
            }));
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void RefreshControls()
    {
        bool stopped = run == null;
        bool editable = stopped && !editingShortcut;
        keyboardEnabled.Enabled = editable;
        keyboardKey.Enabled = editable && keyboardEnabled.Checked;
        keyboardInterval.Enabled = keyboardKey.Enabled;
        mouseEnabled.Enabled = editable;
        mouseButton.Enabled = editable && mouseEnabled.Checked;
        mouseInterval.Enabled = mouseButton.Enabled;
        // Stop stays available while running even if both checkboxes were cleared; Start needs at
        // least one channel.
        toggle.Enabled = !editingShortcut && (!stopped || keyboardEnabled.Checked || mouseEnabled.Checked);
        toggle.Text = stopped ? "Start" : "Stopp";
        editShortcut.Enabled = stopped;
        editShortcut.Text = editingShortcut ? "Abbrechen" : "Ändern…";
    }

    private CheckBox AddCheckBox(string text, int y, bool isChecked)
    {
        CheckBox box = new CheckBox
        {
            AutoSize = true,
            Text = text,
            Location = new Point(24, y),
            Checked = isChecked
        };
        Controls.Add(box);
        return box;
    }

    private ComboBox AddChoices(string name, Choice[] choices, int y)
    {
        ComboBox box = new ComboBox
        {
            AccessibleName = name,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Location = new Point(130, y),
            Width = 188,
            MaxDropDownItems = 14
        };
        box.Items.AddRange(choices);
        box.SelectedIndex = 0;
        Controls.Add(box);
        return box;
    }

    private NumericUpDown AddInterval(string name, int y)
    {
        NumericUpDown box = new NumericUpDown
        {
            AccessibleName = name,
            Location = new Point(335, y),
            Width = 97,
            Minimum = 1,
            Maximum = 60000,
            Increment = 10,
            Value = 100,
            TextAlign = HorizontalAlignment.Right
        };
        Controls.Add(box);
        return box;
    }

    private Label AddLabel(string text, int x, int y)
    {
        Label label = new Label { AutoSize = true, Text = text, Location = new Point(x, y) };
        Controls.Add(label);
        return label;
    }

    private static Choice[] KeyboardChoices()
    {
        List<Choice> choices = new List<Choice>();
        choices.Add(new Choice("Leertaste", Keys.Space));
        choices.Add(new Choice("Enter", Keys.Return));
        choices.Add(new Choice("Tab", Keys.Tab));
        choices.Add(new Choice("Esc", Keys.Escape));
        choices.Add(new Choice("Rücktaste", Keys.Back));
        choices.Add(new Choice("Entf", Keys.Delete));
        choices.Add(new Choice("Einfg", Keys.Insert));
        choices.Add(new Choice("Pos1", Keys.Home));
        choices.Add(new Choice("Ende", Keys.End));
        choices.Add(new Choice("Bild auf", Keys.PageUp));
        choices.Add(new Choice("Bild ab", Keys.PageDown));
        choices.Add(new Choice("Pfeil nach oben", Keys.Up));
        choices.Add(new Choice("Pfeil nach unten", Keys.Down));
        choices.Add(new Choice("Pfeil nach links", Keys.Left));
        choices.Add(new Choice("Pfeil nach rechts", Keys.Right));
        for (Keys key = Keys.A; key <= Keys.Z; key++)
        {
            choices.Add(new Choice(key.ToString(), key));
        }
        for (int digit = 0; digit <= 9; digit++)
        {
            choices.Add(new Choice(digit.ToString(), Keys.D0 + digit));
        }
        for (Keys key = Keys.F1; key <= Keys.F12; key++)
        {
            choices.Add(new Choice(key.ToString(), key));
        }
        for (int digit = 0; digit <= 9; digit++)
        {
            choices.Add(new Choice("Ziffernblock " + digit.ToString(), Keys.NumPad0 + digit));
        }
        return choices.ToArray();
    }

    private sealed class Choice
    {
        public readonly string Name;
        public readonly Keys Key;
        public Choice(string name, Keys key) { Name = name; Key = key; }
        public override string ToString() { return Name; }
    }
}
internal static class ShortcutPreference
{
    private const string Path = @"Software\Autoclicker\Preferences";
    private const string ValueName = "StartStopShortcut";
    private const Keys SupportedFlags = Keys.KeyCode | Keys.Shift | Keys.Control | Keys.Alt;

    internal static bool IsBindable(Keys shortcut)
    {
        Keys key = shortcut & Keys.KeyCode;
        // Only Shift, Control and Alt modifiers are allowed; Escape alone is reserved for
        // cancelling the edit, and key codes outside Back through OemClear are rejected.
        if ((shortcut & ~SupportedFlags) != 0 || key < Keys.Back || key > Keys.OemClear || shortcut == Keys.Escape)
        {
            return false;
        }
        // Modifier keys alone cannot form a hotkey, and F12 is refused because Windows reserves
        // it.
        switch (key)
        {
            case Keys.ShiftKey:
            case Keys.ControlKey:
            case Keys.Menu:
            case Keys.LWin:
            case Keys.RWin:
            case Keys.F12:
            case Keys.LShiftKey:
            case Keys.RShiftKey:
            case Keys.LControlKey:
            case Keys.RControlKey:
            case Keys.LMenu:
            case Keys.RMenu:
                return false;
            default:
                return true;
        }
    }

    internal static Keys Load()
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Path))
            {
                object value = key == null ? null : key.GetValue(ValueName);
                // A missing, non-DWORD or unbindable stored value counts as no saved shortcut.
                Keys shortcut = value is int ? (Keys)(int)value : Keys.None;
                return IsBindable(shortcut) ? shortcut : Keys.None;
            }
        }
        catch (Exception error)
        {
            // Registry access problems fall back to defaults; any other exception is rethrown.
            if (IsStorageError(error))
            {
                return Keys.None;
            }
            throw;
        }
    }

    internal static bool Save(Keys shortcut)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Path))
            {
                if (key == null)
                {
                    return false;
                }
                key.SetValue(ValueName, (int)shortcut, RegistryValueKind.DWord);
                return true;
            }
        }
        catch (Exception error)
        {
            if (IsStorageError(error))
            {
                return false;
            }
            throw;
        }
    }

    private static bool IsStorageError(Exception error)
    {
        return error is IOException || error is UnauthorizedAccessException || error is SecurityException;
    }
}
internal sealed class RepeatRun : IDisposable
{
    private static readonly uint OwnProcess = Native.GetCurrentProcessId();
    /// <summary>
    /// 32 ms expressed in Stopwatch ticks. Example: at a frequency of 10,000,000 this is 320,000
    /// ticks.
    /// </summary>
    private static readonly long PauseTicks = 32 * Stopwatch.Frequency / 1000;
    /// <summary>
    /// Converts Stopwatch ticks to the 100-nanosecond units the waitable timer expects; at a
    /// frequency of 10,000,000 the factor is 1.0.
    /// </summary>
    private static readonly double TimerUnitsPerTick = 1e7 / Stopwatch.Frequency;
    private readonly Keys key;
    private readonly Keys mouse;
    private readonly bool keyMatchesShortcut;
    private readonly Keys shortcutModifiers;
    private readonly long keyboardTicks;
    private readonly long mouseTicks;
    private readonly Action<RepeatRun, string> onFailed;
    private readonly Native.Input[] keyboardInputs;
    private readonly Native.Input[] mouseInputs;
    private readonly Native.Input[] combinedInputs;
    private readonly ManualResetEvent stop = new ManualResetEvent(false);
    private readonly Thread worker;

    public RepeatRun(Keys key, Keys mouse, Keys shortcut, int keyboardInterval, int mouseInterval, Action<RepeatRun, string> onFailed)
    {
        this.key = key;
        this.mouse = mouse;
        // Only the key code is compared, so the guard also applies when the hotkey has modifiers
        // and the repeated key alone differs from the full combination.
        keyMatchesShortcut = shortcut != Keys.None && key == (shortcut & Keys.KeyCode);
        shortcutModifiers = shortcut & Keys.Modifiers;
        keyboardTicks = keyboardInterval * Stopwatch.Frequency / 1000;
        mouseTicks = mouseInterval * Stopwatch.Frequency / 1000;
        this.onFailed = onFailed;
        keyboardInputs = Native.KeyboardPair(key);
        mouseInputs = Native.MousePair(mouse);
        combinedInputs = new Native.Input[keyboardInputs.Length + mouseInputs.Length];
        keyboardInputs.CopyTo(combinedInputs, 0);
        mouseInputs.CopyTo(combinedInputs, keyboardInputs.Length);
        worker = new Thread(Repeat) { IsBackground = true, Name = "Taktvio" };
    }

    public void Start()
    {
        worker.Start();
    }

    /// <summary>
    /// Sets the stop event before joining so the worker wakes from its wait; the event is disposed
    /// only after the worker has exited.
    /// </summary>
    public void Dispose()
    {
        stop.Set();
        worker.Join();
        stop.Dispose();
    }

    private sealed class TimerSignal : WaitHandle
    {
        public TimerSignal()
        {
            SafeWaitHandle = Native.OpenTimer();
        }
    }

    private void Repeat()
    {
        using (TimerSignal timer = new TimerSignal())
        {
            SafeWaitHandle timerHandle = timer.SafeWaitHandle;
            if (timerHandle.IsInvalid)
            {
                onFailed(this, "Der Windows-Timer konnte nicht gestartet werden.");
                return;
            }
            // Index 0 is the stop event, so WaitAny returning 0 means Dispose asked the thread to
            // end.
            WaitHandle[] signals = { stop, timer };
            long now = Stopwatch.GetTimestamp();
            // A disabled channel gets long.MaxValue so Math.Min always picks the other one and it
            // never becomes due.
            long nextKeyboard = key == Keys.None ? long.MaxValue : now + keyboardTicks;
            long nextMouse = mouse == Keys.None ? long.MaxValue : now + mouseTicks;
            while (true)
            {
                long next = Math.Min(nextKeyboard, nextMouse);
                long remaining = next - Stopwatch.GetTimestamp();
                // The due time is negative, so the waitable timer counts relative time in
                // 100-nanosecond units; at least one unit keeps a past or present deadline from
                // becoming zero or positive. Example: with a 10 MHz Stopwatch, 2.5 ms left gives
                // 25000 units, so due is -25000.
                long due = -Math.Max(1L, (long)Math.Ceiling(remaining * TimerUnitsPerTick));
                if (!Native.SetWaitableTimer(timerHandle, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
                {
                    onFailed(this, "Der Windows-Timer konnte nicht fortgesetzt werden.");
                    return;
                }
                if (WaitHandle.WaitAny(signals) == 0)
                {
                    return;
                }

                now = Stopwatch.GetTimestamp();
                bool keyboardDue = nextKeyboard <= now;
                bool mouseDue = nextMouse <= now;
                // A timer wake before either deadline, for example from rounding, goes back to
                // waiting without sending anything.
                if (!keyboardDue && !mouseDue)
                {
                    continue;
                }

                IntPtr foreground = Native.GetForegroundWindow();
                // No foreground window, or one owned by this process, counts as a pause; deadlines
                // still advance so resuming does not send a backlog.
                bool pauseInput = foreground == IntPtr.Zero || IsOurWindow(foreground);
                Native.Input[] inputs = pauseInput ? null : CurrentInputs(keyboardDue, mouseDue);
                if (inputs != null && !Native.SendPairs(inputs))
                {
                    onFailed(this, "Windows hat die Eingabe blockiert.");
                    return;
                }

                long sent = Stopwatch.GetTimestamp();
                if (keyboardDue)
                {
                    nextKeyboard = AdvanceDeadline(nextKeyboard, keyboardTicks, sent, pauseInput);
                }
                if (mouseDue)
                {
                    nextMouse = AdvanceDeadline(nextMouse, mouseTicks, sent, pauseInput);
                }
            }
        }
    }

    private static long AdvanceDeadline(long deadline, long interval, long now, bool paused)
    {
        if (paused)
        {
            // While input is paused, the next check waits at least PauseTicks (32 ms) so a short
            // interval does not poll the foreground window in a tight loop.
            return now + Math.Max(interval, PauseTicks);
        }
        // When on schedule, the next deadline stays on the fixed grid so drift does not build up;
        // if sending fell a whole interval behind, the grid is dropped and the next deadline is an
        // interval from now, so missed presses are never replayed in a burst.
        long next = deadline + interval;
        return next > now ? next : now + interval;
    }

    private Native.Input[] CurrentInputs(bool keyboardDue, bool mouseDue)
    {
        // The key is skipped while it is already held down, and, when it is the hotkey's own key,
        // while the hotkey's modifiers are held, so a synthetic press cannot complete the
        // start/stop combination.
        bool keyboard = keyboardDue && !Native.IsDown(key)
            && (!keyMatchesShortcut || !Native.ModifiersHeld(shortcutModifiers));
        // Clicks are only sent when the pointer is over a window of another process, so the tool
        // never clicks its own controls.
        bool click = mouseDue && !Native.IsDown(mouse) && CursorOutsideApp();
        if (keyboard && click)
        {
            return combinedInputs;
        }
        if (keyboard)
        {
            return keyboardInputs;
        }
        return click ? mouseInputs : null;
    }

    private static bool CursorOutsideApp()
    {
        Native.Point cursor;
        return Native.GetCursorPos(out cursor) && !IsOurWindow(Native.WindowFromPoint(cursor));
    }

    private static bool IsOurWindow(IntPtr window)
    {
        uint process;
        Native.GetWindowThreadProcessId(window, out process);
        return process == OwnProcess;
    }
}
