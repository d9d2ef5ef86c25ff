/*
 * The terminal's one window. It shows the game's page in WebView2, injects the bridge script that
 * GameBridgeAdapter builds for this window's channel token, and answers the page over the WebView2
 * message channel: transport and safety state, native clicks, and the page's reports in the status
 * text. Messages that do not carry the token are ignored.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace ForgedSpaceTerminal;

public partial class MainWindow : Window
{
    private const string GameUrl = "https://forgedspace.com/";

    /// <summary>
    /// 32 random bytes give a 64-character hex token, new for each window; the bridge has it baked
    /// in and must echo it in nativeChannelToken, so page scripts without it are not answered.
    /// </summary>
    private readonly string channelToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Pre-incremented, so the first Mine click sends "command-1".
    /// </summary>
    private int commandSerial;

    public MainWindow()
    {
        InitializeComponent();
        Title = $"Forged Space Terminal {App.ClientVersion}";
        Loaded += async (_, _) => await StartBridgeAsync();
        // Post skips the message when CoreWebView2 was never created.
        Closing += (_, _) => Post(new { type = "native-transport-disconnected" });
    }

    private async Task StartBridgeAsync()
    {
        await WebView.EnsureCoreWebView2Async();
        // Registered before Navigate so the bridge runs on the game page's first document; the
        // handler is also attached first, so the adapter's ready message is not missed.
        await WebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(GameBridgeAdapter.Build(channelToken));
        WebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
        WebView.CoreWebView2.Navigate(GameUrl);
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        using var document = JsonDocument.Parse(e.WebMessageAsJson);
        var message = document.RootElement;
        // Anything but an object carrying exactly this token string is dropped before its type is
        // read.
        if (message.ValueKind != JsonValueKind.Object
            || !message.TryGetProperty("nativeChannelToken", out var token)
            || token.ValueKind != JsonValueKind.String
            || token.GetString() != channelToken)
        {
            return;
        }

        switch (message.GetProperty("type").GetString())
        {
            case "native-adapter-ready":
                // Transport-ready goes first, then the current safe-stop state, so the page knows
                // it before acting.
                Post(new { type = "native-transport-ready" });
                PostSafety();
                break;
            case "native-input-request":
                // Awaited so the result is posted only after both mouse events.
                await ClickAsync(message);
                break;
            case "hello":
                Status.Text = $"Bridge {message.GetProperty("bridgeVersion")} connected";
                break;
            case "state":
                var state = message.GetProperty("state");
                // Joining the elements gives their string values, e.g. "start-mining,
                // collect-ore"; an empty array gives "" and shows as "none".
                var controls = string.Join(", ", state.GetProperty("miningControls").EnumerateArray());
                var blocked = state.GetProperty("automationBlocked").GetBoolean() ? "blocked" : "free";
                Status.Text = $"Mining controls: {(controls.Length > 0 ? controls : "none")}; automation {blocked}";
                break;
            case "command-result":
                // The error element's text is shown as sent.
                var outcome = message.GetProperty("ok").GetBoolean() ? "ok" : $"{message.GetProperty("error")}";
                Status.Text = $"{message.GetProperty("id")}: {outcome}";
                break;
        }
    }

    /// <summary>
    /// Presses and releases the left button at the request's x, y (CSS pixels of the viewport),
    /// then reports the outcome with the request's id.
    /// </summary>
    private async Task ClickAsync(JsonElement request)
    {
        var requestId = request.GetProperty("requestId").GetString();
        try
        {
            var x = request.GetProperty("x").GetDouble();
            var y = request.GetProperty("y").GetDouble();
            // Press then release, each awaited, at the same x, y handed unchanged to DevTools as
            // viewport coordinates.
            foreach (var type in new[] { "mousePressed", "mouseReleased" })
            {
                await WebView.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                    JsonSerializer.Serialize(new { type, x, y, button = "left", clickCount = 1 }));
            }

            Post(new { type = "native-input-result", requestId, ok = true });
        }
        catch (Exception error)
        {
            // The exception's message goes back as error, still under the request's id.
            Post(new { type = "native-input-result", requestId, ok = false, error = error.Message });
        }
    }

    /// <summary>
    /// Each toggle re-sends the safety state.
    /// </summary>
    private void SafeStop_Changed(object sender, RoutedEventArgs e) => PostSafety();

    private void Mine_Click(object sender, RoutedEventArgs e) =>
        Post(new { type = "command", id = $"command-{++commandSerial}", command = "mine" });

    /// <summary>
    /// IsChecked is nullable; only true counts as stopped, so unchecked or indeterminate sends
    /// false.
    /// </summary>
    private void PostSafety() => Post(new { type = "native-safety", safeStopped = SafeStop.IsChecked == true });

    /// <summary>
    /// Before EnsureCoreWebView2Async completes CoreWebView2 is null, and the message is dropped.
    /// </summary>
    private void Post(object message) =>
        WebView?.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
}
