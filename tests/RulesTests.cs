/*
 * The rules every step rests on, in the branches SelfTests leaves out: each kind's limits in
 * Validate, a macro's header and steps in ReadMacro, and Jev.Parse's answers.
 */
using System.Text.Json;
using Xunit;

namespace Pilot.Tests;

public class RulesTests
{
    [Fact]
    public void ValidateHoldsEachKindToItsLimits()
    {
        foreach (var ok in new PilotAction[] { new("click", 99.5, 0), new("key", Key: "CTRL+A"), new("type", Text: new string('a', 2000)), new("scroll", 0, -500), new("wait", Ms: 10000), new("done"), new("ask") })
            Rules.Validate(ok, 100, 100);
        foreach (var bad in new PilotAction[] { new("click", 5, 100), new("click", 5, null), new("type", Text: ""), new("type", Text: new string('a', 2001)), new("scroll", 0, double.PositiveInfinity), new("wait", Ms: 10001), new("key") })
            Assert.Throws<InvalidDataException>(() => Rules.Validate(bad, 100, 100));
    }

    [Fact]
    public void ReadMacroRefusesOtherHeadersAndInvalidSteps()
    {
        Assert.Throws<InvalidDataException>(() => Rules.ReadMacro("{\"version\":2,\"target\":\"desktop\",\"steps\":[]}"));
        Assert.Throws<InvalidDataException>(() => Rules.ReadMacro("{\"version\":1,\"target\":\"browser\",\"steps\":[]}"));
        Assert.Throws<InvalidDataException>(() => Rules.ReadMacro("{\"version\":1,\"target\":\"desktop\"}"));
        Assert.Throws<InvalidDataException>(() => Rules.ReadMacro("{\"version\":1,\"target\":\"desktop\",\"steps\":[{\"kind\":\"type\",\"text\":\"\"}]}"));
        Assert.Equal("ENTER", Rules.ReadMacro("{\"Version\":1,\"Target\":\"desktop\",\"Steps\":[{\"Kind\":\"key\",\"Key\":\"ENTER\"}]}").Steps[0].Key);
    }

    [Fact]
    public void ParseTurnsLowConfidenceIntoAskAndRefusesBadConfidence()
    {
        Dictionary<string, JevOption> menu = new() { ["click_0"] = new("Click Search", new("click", 10, 20)) };
        PilotAction Parse(string next) { using var json = JsonDocument.Parse("{\"answers\":{\"next\":" + next + "}}"); return Jev.Parse(json.RootElement, menu); }
        var ask = Parse("{\"type\":\"choice\",\"choice\":\"click_0\",\"confidence\":0.64}");
        Assert.Equal(("ask", "Jev is uncertain. Refine the task or switch models."), (ask.Kind, ask.Reason));
        Assert.Equal("Click Search · 82% confidence", Parse("{\"type\":\"choice\",\"choice\":\"click_0\",\"confidence\":0.82}").Reason);
        Assert.Throws<InvalidDataException>(() => Parse("{\"type\":\"choice\",\"choice\":\"click_0\",\"confidence\":1.5}"));
        Assert.Throws<InvalidDataException>(() => Parse("{\"type\":\"text\",\"choice\":\"click_0\",\"confidence\":0.9}"));
    }
}
