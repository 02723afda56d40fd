/*
 * One test per job of Pilot: the start command's self-test, preview and demo, and the main
 * window's run, macros, daily cap and Quiz sprint, run against the Jev stand-in that ./test starts.
 */
using System.Text.Json;
using Xunit;

namespace Pilot.Tests;

public class JobTests
{
    private static string Temp(string name) => Path.Combine(Path.GetTempPath(), "pilot-" + Guid.NewGuid() + name);

    [Fact]
    public void SelfTestWritesItsEvidence()
    {
        var output = Temp(".json");
        Assert.Equal(0, Ui.Pilot("--self-test", output));
        Assert.Equal("{\"ok\":true,\"assertions\":16}", File.ReadAllText(output));
    }

    [Fact]
    public void RenderPreviewWritesThePngOfTheMainWindow()
    {
        var output = Temp(".png"); Size size = default;
        Assert.Equal(0, Ui.Pilot("--render-preview", output));
        Ui.On(async () => { using var form = new MainForm(null); size = form.Size; });
        using var image = new Bitmap(output);
        Assert.Equal(size, image.Size);
    }

    [Fact]
    public void DemoPlaysTheQuizToTheEndWithRealClicks()
    {
        var output = Temp(".json");
        Assert.Equal(0, Ui.Pilot("--demo-test", output));
        using var result = JsonDocument.Parse(File.ReadAllText(output));
        Assert.Equal(10, result.RootElement.GetProperty("correct").GetInt32());
        Assert.True(result.RootElement.GetProperty("median").GetDouble() > 0);
    }
}
