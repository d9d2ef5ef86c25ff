/*
 * Builds the script that is injected into the game page. It reads the packaged bridge user script,
 * strips its outer wrapper and splices in three replacements located by exact text markers: a send
 * function that posts over the WebView2 message channel, a native pointer-click request that waits
 * for a host reply, and a transport tail that replaces everything from clearTimers to the end.
 * Each marker search throws InvalidDataException when the packaged script's layout differs, so
 * edits to that script must keep the marker lines character for character. The result is wrapped
 * again so it runs only inside WebView2 on the game's two hostnames.
 */
using System.IO;
using System.Text;

namespace ForgedSpaceTerminal;

/// <summary>
/// Keeps the shared browser-side bridge logic, but replaces its delivery layer with
/// the WebView2 native channel. Browser compatibility code is used only outside WebView2.
/// </summary>
internal static class GameBridgeAdapter
{
    /// <summary>
    /// Markers match whole source lines, including their two-space indentation. Each end marker is
    /// the first line after a replaced block, so the block is swapped up to, but not including,
    /// that line.
    /// </summary>
    private const string SendMarker = "  function send(message) {";
    private const string SendStateMarker = "  function sendState(force = false) {";
    private const string NativePointerMarker = "  async function requestNativePointerClick(clientX, clientY, purpose = 'mining') {";
    private const string NativePointerEndMarker =
        "  const MINING_CONTROL_NAMES = new Set(";
    private const string TailMarker = "  function clearTimers() {";
    private const string ConnectMarker = "  connect();";

    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace token; otherwise the token is
    /// embedded as a JavaScript string literal and attached to every message the script posts.
    /// </summary>
    public static string Build(string channelToken)
    {
        if (string.IsNullOrWhiteSpace(channelToken))
        {
            throw new ArgumentException("Native channel token is required.", nameof(channelToken));
        }

        var source = File.ReadAllText(Path.Combine(
            AppContext.BaseDirectory, "Assets", "forged-space-bridge.user.js"), Encoding.UTF8);
        var wrapperStart = source.IndexOf("(() => {", StringComparison.Ordinal);
        var bodyStart = source.IndexOf("'use strict';", wrapperStart + 1, StringComparison.Ordinal);
        // The last "})();" is taken as the wrapper end, so any inner immediately invoked functions
        // stay in the body.
        var bodyEnd = source.LastIndexOf("})();", StringComparison.Ordinal);
        if (wrapperStart < 0 || bodyStart < 0 || bodyEnd <= bodyStart)
        {
            throw new InvalidDataException("Packaged bridge source has an unexpected wrapper.");
        }

        // The body leaves out the 'use strict' directive because the returned wrapper adds its
        // own.
        var bodyText = source[(bodyStart + "'use strict';".Length)..bodyEnd];
        // Read before any splicing, so the hello message reuses the list from the original script
        // text.
        var capabilities = ExtractCapabilityArray(bodyText);

        var sendStart = bodyText.IndexOf(SendMarker, StringComparison.Ordinal);
        var sendEnd = bodyText.IndexOf(SendStateMarker, sendStart + 1, StringComparison.Ordinal);
        if (sendStart < 0 || sendEnd <= sendStart)
        {
            throw new InvalidDataException("Packaged bridge source has an unexpected send boundary.");
        }

        // Messages sent before the native transport is ready are dropped and return false rather
        // than being queued. Every posted copy carries the channel token.
        var replacement = """
  function send(message) {
    if (!nativeTransportReady || !message || typeof message !== 'object') return false;
    nativePostMessage({ ...message, nativeChannelToken: NATIVE_CHANNEL_TOKEN });
    return true;
  }
""";
        bodyText = bodyText[..sendStart] + replacement + "\n" + bodyText[sendEnd..];

        var pointerStart = bodyText.IndexOf(NativePointerMarker, StringComparison.Ordinal);
        var pointerEnd = bodyText.IndexOf(NativePointerEndMarker, pointerStart + 1, StringComparison.Ordinal);
        if (pointerStart < 0 || pointerEnd <= pointerStart)
        {
            throw new InvalidDataException("Packaged bridge source has an unexpected native pointer boundary.");
        }

        // Each click request gets a unique id and a 1500 ms timeout. The promise resolves either
        // on the timeout or on a matching native-input-result handled in the tail, which reads the
        // seen and interrupted flags of expectedNativePointer.
        var nativePointerMethods = """
  let nativeInputSequence = 0;
  const nativeInputWaiters = new Map();

  async function requestNativePointerClick(clientX, clientY, purpose = 'mining') {
    if (!nativeTransportReady || !Number.isFinite(clientX) || !Number.isFinite(clientY)) {
      return { ok: false, error: 'native_pointer_unavailable' };
    }
    const requestId = `native-pointer-${Date.now()}-${++nativeInputSequence}`;
    expectedNativePointer = { x: clientX, y: clientY, until: performance.now() + 1500, seen: false, interrupted: false };
    return await new Promise(resolve => {
      const timeout = setTimeout(() => {
        nativeInputWaiters.delete(requestId);
        expectedNativePointer = null;
        resolve({ ok: false, error: 'native_pointer_timeout', requestId });
      }, 1500);
      nativeInputWaiters.set(requestId, { resolve, timeout });
      nativePostMessage({
        type: 'native-input-request',
        requestId,
        purpose,
        x: clientX,
        y: clientY,
        nativeChannelToken: NATIVE_CHANNEL_TOKEN
      });
    });
  }
""";
        bodyText = bodyText[..pointerStart] + nativePointerMethods + "\n" + bodyText[pointerEnd..];

        var adapterStart = bodyText.IndexOf(TailMarker, StringComparison.Ordinal);
        // The slice below keeps only the text before clearTimers, so everything from there on is
        // replaced, including the final connect() call this search confirms exists.
        var adapterEnd = bodyText.LastIndexOf(ConnectMarker, StringComparison.Ordinal);
        if (adapterStart < 0 || adapterEnd <= adapterStart)
        {
            throw new InvalidDataException("Packaged bridge source has an unexpected transport tail.");
        }

        // Backslashes are escaped before quotes so the added escapes are not doubled; for example
        // a'b becomes a\'b inside the single-quoted literal.
        var safeToken = channelToken.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal);
        // The tail relies on the kept body to declare the timer, observer, auth-state and
        // sendState names it uses. A ready message restarts observation and sends hello plus a
        // forced state, while a disconnect clears timers and blocks automation. A safety message
        // sets the block unless safeStopped is exactly false. A click counts as ok only when the
        // host reported success, the page saw the pointer and the user did not interrupt. Commands
        // are ignored until the transport is ready.
        var adapter = $$"""
  const NATIVE_CHANNEL_TOKEN = '{{safeToken}}';
  const nativePostMessage = window.chrome.webview.postMessage.bind(window.chrome.webview);
  let nativeTransportReady = false;

  function clearTimers() {
    clearInterval(heartbeatTimer);
    clearInterval(periodicStateTimer);
    clearTimeout(mutationTimer);
    clearTimeout(transportTrackerEmptyTimer);
    heartbeatTimer = null;
    periodicStateTimer = null;
    mutationTimer = null;
    transportTrackerEmptyTimer = null;
  }

  function startObservation() {
    // Repeated transport-ready/auth messages must not stack background timers.
    clearTimers();
    observer?.disconnect();
    observer = new MutationObserver(() => {
      mutationSerial += 1;
      if (mutationTimer) return;
      mutationTimer = setTimeout(() => {
        mutationTimer = null;
        if (lastObservedMutationSerial < mutationSerial) sendState(false);
      }, STATE_DEBOUNCE_MS);
    });
    observer.observe(document.documentElement, {
      subtree: true,
      childList: true,
      attributes: true,
      attributeFilter: ['class', 'hidden', 'aria-hidden', 'disabled']
    });
    heartbeatTimer = setInterval(() => send({ type: 'heartbeat', at: nowIso(), visibility: document.visibilityState }), HEARTBEAT_MS);
    periodicStateTimer = setInterval(() => sendState(true), STATE_REFRESH_MS);
  }

  function announceNativeBridge() {
    send({
      type: 'hello',
      bridgeVersion: BRIDGE_VERSION,
      pageOrigin: location.origin,
      capabilities: {{capabilities}},
      connectedAt: nowIso()
    });
  }

  function nativeTransportReadyNow() {
    if (!['forgedspace.com', 'www.forgedspace.com'].includes(location.hostname)) return;
    nativeTransportReady = true;
    authenticated = true;
    authFailed = false;
    pairingRequired = false;
    reconnectAttempt = 0;
    if (firstBridgeConnectedMs === null) firstBridgeConnectedMs = boundedMs(performance.now());
    startObservation();
    announceNativeBridge();
    sendState(true);
  }

  window.chrome.webview.addEventListener('message', event => {
    const message = event.data;
    if (!message || typeof message !== 'object') return;
    if (message.type === 'native-transport-ready') {
      nativeTransportReadyNow();
      return;
    }
    if (message.type === 'native-transport-disconnected') {
      nativeTransportReady = false;
      authenticated = false;
      automationBlocked = true;
      clearTimers();
      return;
    }
    if (message.type === 'native-safety') {
      automationBlocked = message.safeStopped !== false;
      if (nativeTransportReady) sendState(true);
      return;
    }
    if (message.type === 'native-input-result') {
      const requestId = String(message.requestId ?? '');
      const pending = nativeInputWaiters.get(requestId);
      if (!pending) return;
      nativeInputWaiters.delete(requestId);
      clearTimeout(pending.timeout);
      const observed = expectedNativePointer?.seen === true;
      const interrupted = expectedNativePointer?.interrupted === true;
      expectedNativePointer = null;
      pending.resolve({
        ok: message.ok === true && observed && !interrupted,
        error: interrupted ? 'native_pointer_interrupted_by_user' :
          message.ok === true && !observed ? 'native_pointer_not_observed' : (message.error ?? null),
        requestId
      });
      return;
    }
    if (message.type === 'command' && nativeTransportReady) void handleCommand(message);
  });

  document.addEventListener('visibilitychange', () => { if (nativeTransportReady) sendState(true); }, { passive: true });
  window.addEventListener('focus', () => { if (nativeTransportReady) sendState(true); }, { passive: true });
  window.addEventListener('blur', () => { if (nativeTransportReady) sendState(true); }, { passive: true });

  nativePostMessage({ type: 'native-adapter-ready', bridgeVersion: BRIDGE_VERSION, nativeChannelToken: NATIVE_CHANNEL_TOKEN });
""";
        bodyText = bodyText[..adapterStart] + adapter + "\n";

        // The same checks repeat at the top of the script, so it exits at once outside WebView2 or
        // off the game's two hostnames.
        return $$"""
(() => {
  'use strict';
  if (!window.chrome?.webview) return;
  if (!['forgedspace.com', 'www.forgedspace.com'].includes(location.hostname)) return;
{{bodyText}}
})();
""";
    }

    /// <summary>
    /// Returns the last "capabilities: [" array literal, from its bracket through the first "],"
    /// followed by a line feed. For example, "capabilities: ['a', 'b'],\n" yields "['a', 'b']".
    /// Source with CRLF endings, or an array not followed by a comma, throws.
    /// </summary>
    private static string ExtractCapabilityArray(string source)
    {
        var start = source.LastIndexOf("capabilities: [", StringComparison.Ordinal);
        if (start < 0)
        {
            throw new InvalidDataException("Packaged bridge capabilities were not found.");
        }

        start += "capabilities: ".Length;
        var end = source.IndexOf("],\n", start, StringComparison.Ordinal);
        if (end < 0)
        {
            throw new InvalidDataException("Packaged bridge capability array is malformed.");
        }

        return source[start..(end + 1)].Trim();
    }
}
