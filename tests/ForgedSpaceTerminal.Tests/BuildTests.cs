/*
 * Tests GameBridgeAdapter.Build against the packaged userscript copied to the test output folder.
 * The built script must open with the webview and hostname guards, embed the channel token as an
 * escaped literal, post through the native channel instead of a WebSocket, keep the packaged
 * capabilities list and still parse under node. LayoutTests edits the packaged file in place and
 * expects Build to throw InvalidDataException, restoring the file afterwards. Node saves scripts
 * to temp files and runs node, failing the test on a non-zero exit.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ForgedSpaceTerminal.Tests;

public class BuildTests
{
    /// <summary>
    /// The file Build reads at run time; LayoutTests overwrites this same copy, so every edit must
    /// be undone.
    /// </summary>
    internal static readonly string Packaged =
        Path.Combine(AppContext.BaseDirectory, "Assets", "forged-space-bridge.user.js");

    [Fact]
    public void BuildWrapsThePackagedScriptForTheNativeChannel()
    {
        var built = GameBridgeAdapter.Build("token-1");

        Assert.StartsWith("""
(() => {
  'use strict';
  if (!window.chrome?.webview) return;
  if (!['forgedspace.com', 'www.forgedspace.com'].includes(location.hostname)) return;
""", built);
        Assert.Contains("const NATIVE_CHANNEL_TOKEN = 'token-1';", built);
        Assert.Contains("nativePostMessage({ ...message, nativeChannelToken: NATIVE_CHANNEL_TOKEN });", built);
        Assert.Contains("const MINING_CONTROL_NAMES = new Set(", built);
        Assert.DoesNotContain("new WebSocket", built);
        // The packaged script's top-level connect() call must be gone, so the built script opens
        // no connection of its own.
        Assert.DoesNotContain("\n  connect();", built);
        // The pattern takes the first single-line "capabilities: [...]," from the packaged file
        // (dot skips newlines), and the built script must contain it verbatim.
        Assert.Contains(Regex.Match(File.ReadAllText(Packaged), @"capabilities: \[.*\],").Value, built);
        // --check only parses the file; a syntax error fails through Node.Run's exit-code
        // assertion.
        Node.Run("--check", Node.Save(built));
    }

    [Fact]
    public void TokenIsRequiredAndEmbeddedAsAnEscapedLiteral()
    {
        Assert.Throws<ArgumentException>(() => GameBridgeAdapter.Build(" "));
        // The quote and backslash are escaped, so a'b\c becomes 'a\'b\\c' in the script.
        Assert.Contains(@"const NATIVE_CHANNEL_TOKEN = 'a\'b\\c';", GameBridgeAdapter.Build(@"a'b\c"));
    }
}

/// <summary>Rewrites the packaged script in the output, so it runs apart from the other tests.</summary>
[CollectionDefinition(nameof(LayoutTests), DisableParallelization = true)]
[Collection(nameof(LayoutTests))]
public class LayoutTests
{
    [Theory]
    [InlineData("(() => {")]
    [InlineData("  function send(message) {")]
    [InlineData("  async function requestNativePointerClick(clientX, clientY, purpose = 'mining') {")]
    [InlineData("  const MINING_CONTROL_NAMES = new Set(")]
    [InlineData("  function clearTimers() {")]
    public void MissingMarkerLineIsRejected(string marker) => AssertRejected(source => source.Replace(marker, ""));

    [Fact]
    public void CrlfEndingsAreRejected() => AssertRejected(source => source.Replace("\n", "\r\n"));

    private static void AssertRejected(Func<string, string> edit)
    {
        var original = File.ReadAllText(BuildTests.Packaged);
        try
        {
            // Restored in finally even when the assertion fails, so later tests read the untouched
            // file.
            File.WriteAllText(BuildTests.Packaged, edit(original));
            Assert.Throws<InvalidDataException>(() => GameBridgeAdapter.Build("t"));
        }
        finally
        {
            File.WriteAllText(BuildTests.Packaged, original);
        }
    }
}

internal static class Node
{
    public static string Save(string script)
    {
        // The "N" format gives 32 hex digits without hyphens, so runs never share a file; the file
        // is not deleted.
        var file = Path.Combine(Path.GetTempPath(), $"forged-space-bridge-{Guid.NewGuid():N}.js");
        File.WriteAllText(file, script);
        return file;
    }

    public static string Run(params string[] arguments)
    {
        var start = new ProcessStartInfo("node", arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read, so neither full pipe can stall
        // the child process.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Node's stderr becomes the failure message.
        Assert.True(process.ExitCode == 0, error.Result);
        return output;
    }
}
