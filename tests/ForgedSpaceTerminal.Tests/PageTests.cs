/*
 * PageRun runs page-host.js under node with the built script, the token and a URL, and parses its
 * output as a JSON array of the messages the page posted. Through IClassFixture one run serves
 * every PageTests test, each picking messages from that recorded sequence by type or command id.
 * The tests check the handshake order, the token on each message, safe-stop blocking, the native
 * click path, state reports, disconnect and hostname gating.
 */
using System.Text.Json;
using Xunit;

namespace ForgedSpaceTerminal.Tests;

/// <summary>One run of page-host.js: the built script in the stand-in page, with the window's side played.</summary>
public sealed class PageRun
{
    public const string Token = "page-token";

    /// <summary>
    /// Filled when the fixture is built, so node runs once for the whole class.
    /// </summary>
    public List<JsonElement> Posted { get; } = Play("https://forgedspace.com/");

    public static List<JsonElement> Play(string url) => JsonDocument.Parse(Node.Run(
            Path.Combine(AppContext.BaseDirectory, "page-host.js"), Node.Save(GameBridgeAdapter.Build(Token)), Token, url))
        .RootElement.EnumerateArray().ToList();

    public IEnumerable<JsonElement> Sent(string type) => Posted.Where(message => message.GetProperty("type").GetString() == type);

    public IEnumerable<JsonElement> States => Sent("state").Select(message => message.GetProperty("state"));

    /// <summary>
    /// Cast to nullable so a missing id gives null, not a default JsonElement; SingleOrDefault
    /// throws if two results share the id.
    /// </summary>
    public JsonElement? Result(string commandId) =>
        Sent("command-result").Where(result => result.GetProperty("id").GetString() == commandId).Cast<JsonElement?>().SingleOrDefault();

    /// <summary>
    /// Null both when no result has that id and when its error is JSON null.
    /// </summary>
    public string? Error(string commandId) => Result(commandId)?.GetProperty("error").GetString();
}

public class PageTests(PageRun run) : IClassFixture<PageRun>
{
    private static string Controls(JsonElement state) => string.Join(",", state.GetProperty("miningControls").EnumerateArray());

    [Fact]
    public void PageShakesHandsThenSendsHelloAndState()
    {
        Assert.Equal(["native-adapter-ready", "hello", "state"], run.Posted.Take(3).Select(message => message.GetProperty("type").GetString()));
        // Every posted message, not only the first ones, must echo the token the window expects.
        Assert.All(run.Posted, message => Assert.Equal(PageRun.Token, message.GetProperty("nativeChannelToken").GetString()));
        Assert.Equal("start-mining,collect-ore", Controls(run.States.First()));
    }

    [Fact]
    public void SafeStopBlocksMiningUntilFreed()
    {
        // The first state is blocked, the command "blocked" fails with automation_blocked, and a
        // later state shows automation freed.
        Assert.True(run.States.First().GetProperty("automationBlocked").GetBoolean());
        Assert.Equal("automation_blocked", run.Error("blocked"));
        Assert.Contains(run.States, state => !state.GetProperty("automationBlocked").GetBoolean());
    }

    [Fact]
    public void MineAsksForANativeClickAndReportsIt()
    {
        Assert.Equal("mining", run.Sent("native-input-request").First().GetProperty("purpose").GetString());
        Assert.Null(run.Error("clicked"));
        Assert.True(run.Result("clicked")?.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void ClickCountsOnlyWhenThePageSawThePointerAtItsPoint()
    {
        // A click fails when the page never saw the pointer at its point or the user moved it
        // during the click.
        Assert.Equal("native_pointer_not_observed", run.Error("unseen"));
        Assert.Equal("native_pointer_interrupted_by_user", run.Error("interrupted"));
    }

    [Fact]
    public void StateFollowsWhichMiningControlsAreAvailable()
    {
        // Forced after hello and after each safety message; then only on a change, not on the other button's.
        var all = "start-mining,collect-ore";
        // Five states: three forced ones with both controls, then start-mining vanishes, then
        // collect-ore; with none left the command "none-left" fails.
        Assert.Equal([all, all, all, "collect-ore", ""], run.States.Select(Controls));
        Assert.Equal("mining_control_not_found", run.Error("none-left"));
    }

    /// <summary>
    /// No result ever comes for a command sent after the disconnect.
    /// </summary>
    [Fact]
    public void DisconnectStopsCommands() => Assert.Null(run.Result("after-disconnect"));

    /// <summary>
    /// On any other hostname the script returns at once and posts nothing.
    /// </summary>
    [Fact]
    public void OtherHostnamesGetNothing() => Assert.Empty(PageRun.Play("https://example.com/"));
}
