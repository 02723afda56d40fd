/*
 * Runs the in-process tests' windows on one thread with a message loop, as Program does, and the
 * start command as a separate process for the jobs that begin there.
 */
using System.Diagnostics;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Pilot.Tests;

static class Ui
{
    private static readonly Control host = Start();
    private static Control Start()
    {
        Control? control = null; using var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); control = new(); control.CreateControl(); _ = control.Handle; ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait(); return control!;
    }
    /// <summary>Runs the work on the window thread and waits for it.</summary>
    public static void On(Func<Task> work) => ((Task)host.Invoke(work)).GetAwaiter().GetResult();

    /// <summary>Runs ./pilot with the arguments and returns its exit code.</summary>
    public static int Pilot(params string[] args)
    {
        var root = AppDomain.CurrentDomain.BaseDirectory; while (!File.Exists(Path.Combine(root, "pilot"))) root = Path.GetDirectoryName(root)!;
        using var process = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(root, "pilot")}\" " + string.Join(" ", args.Select(a => $"\"{a}\""))) { UseShellExecute = false })!;
        if (!process.WaitForExit(120_000)) { process.Kill(); throw new TimeoutException("pilot did not finish."); }
        return process.ExitCode;
    }
}
