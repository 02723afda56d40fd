/*
 * The main window's jobs, in this process: a Jev run on the Quiz sprint window through the Jev
 * stand-in, macros saved and replayed on it, the daily cap, the Quiz sprint button and a lost target.
 */
using Xunit;

namespace Pilot.Tests;

public class WindowTests
{
    private const string Goal = "Click the ▲ button";
    private static readonly string Ledger = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pilot", "usage.json");

    /// <summary>Opens a quiz as the target of a main window with a key and the goal, counting clicks on ▲.</summary>
    private static async Task<(MainForm Form, QuizForm Quiz, Func<int> Clicks)> Open()
    {
        var form = new MainForm(null); var quiz = new QuizForm(); var clicks = 0;
        quiz.AnswerButtons[0].Click += (_, _) => clicks++; quiz.Show(); await Task.Delay(300);
        form.target = quiz.Handle; form.key.Text = "test-key"; form.goal.Text = Goal;
        return (form, quiz, () => clicks);
    }
    private static string Last(MainForm form) => (string)form.log.Items[form.log.Items.Count - 1];

    [Fact]
    public void RunClicksTheGoalsButtonOnceAndEndsOnDone() => Ui.On(async () =>
    {
        File.Delete(Ledger); var (form, quiz, clicks) = await Open();
        await form.RunJev();
        Assert.Equal(1, clicks());
        Assert.Contains(form.log.Items.Cast<string>(), line => line.StartsWith("Click ControlType.Button: ▲") && line.EndsWith("90% confidence"));
        Assert.Equal("Done: the goal has visibly succeeded.", Last(form));
        form.key.Text = ""; await form.RunJev();
        Assert.Equal("Paste your TypeSafe Jev key first.", Last(form));
        quiz.Dispose(); form.Dispose();
    });

    [Fact]
    public void SavedMacroReplaysTheRunsClicksAndRefusesDone() => Ui.On(async () =>
    {
        File.Delete(Ledger); var (form, quiz, clicks) = await Open(); var path = Path.GetTempFileName();
        await form.RunJev(); form.SaveMacro(path);
        Assert.Equal(1, Rules.ReadMacro(File.ReadAllText(path)).Steps.Count);
        // The quiz ignores clicks while its feedback shows for 600 ms.
        await Task.Delay(800); await form.RunMacro(path);
        // The click travels through the X server and arrives once this thread waits.
        await Task.Delay(200); Assert.Equal(2, clicks());
        Assert.Equal("Macro finished.", Last(form));
        File.WriteAllText(path, "{\"version\":1,\"target\":\"desktop\",\"steps\":[{\"kind\":\"done\"}]}");
        await form.RunMacro(path);
        Assert.Equal("Macro step \"done\" cannot be replayed.", Last(form));
        quiz.Dispose(); form.Dispose();
    });

    [Fact]
    public void DailyCapPersistsAndRefusesTheRequestPastIt() => Ui.On(async () =>
    {
        File.Delete(Ledger); var (form, quiz, clicks) = await Open();
        form.cap.Value = 1;
        Assert.Equal(1, UsageLedger.Current.Read().Cap);
        await form.RunJev();
        Assert.Equal(1, UsageLedger.Current.Read().Used);
        Assert.Equal("Today: 1 of 1 requests", form.usage.Text);
        Assert.Equal("Your local daily cap is reached. Saved macros still work.", Last(form));
        form.cap.Value = 150; quiz.Dispose(); form.Dispose();
    });

    [Fact]
    public void QuizSprintButtonOpensAQuizThatCountsARightAnswer() => Ui.On(async () =>
    {
        using var form = new MainForm(null); form.Show();
        form.quiz.PerformClick();
        using var quiz = Application.OpenForms.OfType<QuizForm>().Last();
        quiz.AnswerButtons.First(x => x.Text.EndsWith("  " + MainForm.RightAnswer(quiz.QuestionText))).PerformClick();
        Assert.Equal(1, quiz.Correct);
    });

    [Fact]
    public void RunOnALostTargetStopsWithDesktopsMessage() => Ui.On(async () =>
    {
        var (form, quiz, clicks) = await Open();
        quiz.Dispose(); await Task.Delay(100);
        await form.RunJev();
        Assert.Equal("Target lost focus. Run paused so input cannot go to another app.", Last(form));
        form.Dispose();
    });
}
