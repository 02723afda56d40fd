/*
 * The main window. The user picks the target window, pastes the Jev key and types a goal; Run then
 * loops Capture, Jev.Next and Execute until Jev answers done or ask, an error occurs, or Stop or the
 * global hotkey cancels it. The executed steps can be saved as a macro and replayed without any
 * model request. The daily cap and today's usage come from UsageLedger.Current. In demo mode the
 * window plays a Quiz sprint through Capture and Execute, writes the score and closes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Pilot;

public sealed class MainForm : Form
{
    /// <summary>Ctrl+Alt+S stops a run from any application; WM_HOTKEY carries it to WndProc.</summary>
    private const int HotKeyId = 1, WM_HOTKEY = 0x0312; private const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, VK_S = 0x53;
    internal readonly TextBox key = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true }, goal = new() { Dock = DockStyle.Fill };
    internal readonly Label targetLabel = new() { AutoSize = true, Text = "No target picked", Margin = new(6, 9, 6, 0) }, usage = new() { AutoSize = true, Margin = new(6, 9, 6, 0) };
    internal readonly Button pick = Make("Pick target"), run = Make("Run"), stop = Make("Stop (Ctrl+Alt+S)"), saveMacro = Make("Save macro"), runMacro = Make("Run macro"), quiz = Make("Quiz sprint");
    internal readonly NumericUpDown cap = new() { Minimum = 1, Maximum = 10000, Width = 90 };
    internal readonly ListBox log = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true };
    /// <summary>One Jev for the window; target is the picked window handle, 0 until one is picked.</summary>
    private readonly Jev jev = new(); internal nint target;
    /// <summary>Set while a run or macro goes on, so Stop and the hotkey can cancel it and a second one cannot start.</summary>
    private CancellationTokenSource? running;
    /// <summary>The steps the last run executed, which Save macro writes.</summary>
    private List<PilotAction> steps = [];
    private readonly string? demo;

    private static Button Make(string text) => new() { Text = text, AutoSize = true };

    /// <summary>Builds the window; a non-null demo is the file the demo score is written to.</summary>
    public MainForm(string? demo)
    {
        this.demo = demo; Text = "Pilot"; Size = new(760, 560); MinimumSize = new(640, 420); StartPosition = FormStartPosition.CenterScreen; Padding = new(10);
        // Column 0 holds the captions and column 1 the inputs; the log row takes the spare height.
        TableLayoutPanel grid = new() { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6 }; grid.ColumnStyles.Add(new(SizeType.AutoSize)); grid.ColumnStyles.Add(new(SizeType.Percent, 100));
        for (var i = 0; i < 5; i++) grid.RowStyles.Add(new(SizeType.AutoSize)); grid.RowStyles.Add(new(SizeType.Percent, 100));
        static FlowLayoutPanel Row(params Control[] controls) { var row = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false }; row.Controls.AddRange(controls); return row; }
        Control[][] rows = [[Caption("Jev key"), key], [Caption("Goal"), goal], [Caption("Target"), Row(pick, targetLabel)], [Caption("Actions"), Row(run, stop, saveMacro, runMacro, quiz)], [Caption("Daily cap"), Row(cap, usage)]];
        for (var i = 0; i < rows.Length; i++) { grid.Controls.Add(rows[i][0], 0, i); grid.Controls.Add(rows[i][1], 1, i); }
        grid.Controls.Add(log, 0, 5); grid.SetColumnSpan(log, 2); Controls.Add(grid);
        // The stored cap is shown before the handler is attached, so showing it does not write it back.
        cap.Value = UsageLedger.Current.Read().Cap; ShowUsage();
        cap.ValueChanged += (_, _) => { try { UsageLedger.Current.SetCap((int)cap.Value); } catch (Exception e) { Log(e.Message); } ShowUsage(); };
        pick.Click += async (_, _) => await PickTarget();
        run.Click += async (_, _) => await RunJev();
        stop.Click += (_, _) => running?.Cancel();
        quiz.Click += (_, _) => new QuizForm().Show();
        saveMacro.Click += (_, _) => { using var dialog = new SaveFileDialog { Filter = "Macro (*.json)|*.json" }; if (dialog.ShowDialog(this) == DialogResult.OK) SaveMacro(dialog.FileName); };
        runMacro.Click += async (_, _) => { using var dialog = new OpenFileDialog { Filter = "Macro (*.json)|*.json" }; if (dialog.ShowDialog(this) == DialogResult.OK) await RunMacro(dialog.FileName); };
        if (demo is not null) Shown += async (_, _) => await PlayDemo();
    }

    /// <summary>
    /// Mono paints only the form itself into the bitmap and none of its controls, so the preview
    /// copies the shown window from the screen instead.
    /// </summary>
    public new void DrawToBitmap(Bitmap bitmap, Rectangle bounds) { using var g = Graphics.FromImage(bitmap); g.CopyFromScreen(Location, bounds.Location, bounds.Size); }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new(3, 9, 9, 0) };
    private void Log(string line) { log.Items.Add(line); log.TopIndex = log.Items.Count - 1; }
    private void ShowUsage() { var state = UsageLedger.Current.Read(); usage.Text = $"Today: {state.Used} of {state.Cap} requests"; }

    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Desktop.RegisterHotKey(Handle, HotKeyId, MOD_CONTROL | MOD_ALT, VK_S); }
    protected override void OnFormClosed(FormClosedEventArgs e) { Desktop.UnregisterHotKey(Handle, HotKeyId); running?.Cancel(); base.OnFormClosed(e); }
    protected override void WndProc(ref Message m) { if (m.Msg == WM_HOTKEY && (int)m.WParam == HotKeyId) running?.Cancel(); base.WndProc(ref m); }

    /// <summary>Counts down so the user can bring the target to the front, then takes the foreground window.</summary>
    private async Task PickTarget()
    {
        for (var i = 3; i > 0; i--) { targetLabel.Text = $"Switch to the target window… {i}"; await Task.Delay(1000); }
        target = Desktop.GetForegroundWindow(); targetLabel.Text = Desktop.Title(target);
    }

    /// <summary>Runs one job on the target with the shared cancellation; any error is logged and ends it.</summary>
    private async Task Guard(Func<CancellationToken, Task> job)
    {
        if (running is not null) return;
        running = new();
        try { Desktop.SetForegroundWindow(target); await job(running.Token); }
        catch (OperationCanceledException) { Log("Stopped."); }
        catch (Exception e) { Log(e.Message); }
        finally { running.Dispose(); running = null; ShowUsage(); }
    }

    /// <summary>Asks Jev for one step at a time and executes it until Jev answers done or ask.</summary>
    internal Task RunJev() => Guard(async ct =>
    {
        steps = [];
        while (true)
        {
            var frame = Desktop.Capture(target);
            var step = await jev.Next(key.Text, goal.Text, frame, steps, ct);
            Log(step.Reason ?? step.Kind); ShowUsage();
            if (step.Kind == "done") { Log("Done: the goal has visibly succeeded."); return; }
            if (step.Kind == "ask") { Log("Jev asks for help: refine the goal or act yourself."); return; }
            await Desktop.Execute(step, frame, ct); steps.Add(step);
        }
    });

    /// <summary>Writes the last run's executed steps as a version 1 desktop macro.</summary>
    internal void SaveMacro(string path) { File.WriteAllText(path, JsonSerializer.Serialize(new Macro(1, "desktop", steps), Rules.Json)); Log($"Saved {steps.Count} steps to {path}."); }

    /// <summary>Replays a macro on the target, each step on a fresh capture; no model request is made.</summary>
    internal Task RunMacro(string path) => Guard(async ct =>
    {
        var macro = Rules.ReadMacro(File.ReadAllText(path));
        foreach (var step in macro.Steps) { await Desktop.Execute(step, Desktop.Capture(target), ct); Log("Macro: " + (step.Reason ?? step.Kind)); }
        Log("Macro finished.");
    });

    /// <summary>The answer to a Quiz sprint question such as "What is 7 − 3?".</summary>
    internal static int RightAnswer(string question)
    {
        var m = Regex.Match(question, @"(\d+) (.) (\d+)"); int a = int.Parse(m.Groups[1].Value), b = int.Parse(m.Groups[3].Value);
        return m.Groups[2].Value switch { "+" => a + b, "×" => a * b, _ => a - b };
    }

    /// <summary>Opens a quiz, makes it the target and answers each question by a real click, then writes the score.</summary>
    private async Task PlayDemo()
    {
        try
        {
            var sprint = new QuizForm(); sprint.Show(); await Task.Delay(300);
            target = sprint.Handle; Desktop.SetForegroundWindow(target);
            while (!sprint.Finished)
            {
                await Task.Delay(100); if (sprint.Waiting || sprint.Finished) continue;
                // The click is the one Jev.Observe offers for the button labelled with the right answer.
                var frame = Desktop.Capture(target);
                await Desktop.Execute(Jev.Observe(frame, "").Choices.Values.First(o => o.Label.EndsWith("  " + RightAnswer(sprint.QuestionText))).Action, frame, CancellationToken.None);
                // The click arrives through the X server; waiting for it keeps one click per question.
                for (var i = 0; i < 100 && !sprint.Waiting && !sprint.Finished; i++) await Task.Delay(20);
            }
            File.WriteAllText(demo!, JsonSerializer.Serialize(new { correct = sprint.Correct, median = sprint.Median }, Rules.Json));
        }
        catch (Exception e) { Console.Error.WriteLine(e.Message); }
        Close();
    }
}
