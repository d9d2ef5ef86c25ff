// ==UserScript==
// @name         Forged Space Bridge
// @version      1.0.0
// @description  Reports the game page's state to the terminal and runs the terminal's commands.
// @match        https://forgedspace.com/*
// @match        https://www.forgedspace.com/*
// @run-at       document-start
// @grant        none
// ==/UserScript==

(() => {
  'use strict';

  const BRIDGE_VERSION = '1.0.0';
  const BRIDGE_URL = 'ws://127.0.0.1:47615/bridge';
  const HEARTBEAT_MS = 15000;
  const STATE_REFRESH_MS = 30000;
  const STATE_DEBOUNCE_MS = 250;

  let socket = null;
  // The connection state below is also kept by the native adapter's transport.
  let authenticated = false;
  let authFailed = false;
  let pairingRequired = false;
  let reconnectAttempt = 0;
  let firstBridgeConnectedMs = null;
  let automationBlocked = true;
  let observer = null;
  let heartbeatTimer = null;
  let periodicStateTimer = null;
  let mutationTimer = null;
  let transportTrackerEmptyTimer = null;
  let mutationSerial = 0;
  let lastObservedMutationSerial = 0;
  let lastStateJson = null;
  // { x, y, until, seen, interrupted } while a native click is awaited.
  let expectedNativePointer = null;

  function nowIso() {
    return new Date().toISOString();
  }

  function boundedMs(value) {
    return Math.max(0, Math.round(Number(value) || 0));
  }

  function send(message) {
    if (!socket || socket.readyState !== WebSocket.OPEN) return false;
    socket.send(JSON.stringify(message));
    return true;
  }

  function sendState(force = false) {
    lastObservedMutationSerial = mutationSerial;
    const state = {
      visibility: document.visibilityState,
      focused: document.hasFocus(),
      automationBlocked,
      miningControls: availableMiningControls().map(control => control.name)
    };
    const stateJson = JSON.stringify(state);
    if (!force && stateJson === lastStateJson) return false;
    if (!send({ type: 'state', at: nowIso(), state })) return false;
    lastStateJson = stateJson;
    return true;
  }

  async function requestNativePointerClick(clientX, clientY, purpose = 'mining') {
    return { ok: false, error: 'native_pointer_unavailable' };
  }

  const MINING_CONTROL_NAMES = new Set([
    'start-mining',
    'collect-ore'
  ]);

  function availableMiningControls() {
    return [...document.querySelectorAll('button[name]')].filter(button =>
      MINING_CONTROL_NAMES.has(button.name) &&
      !button.disabled &&
      !button.closest('[hidden], [aria-hidden="true"]'));
  }

  window.addEventListener('pointerdown', event => {
    const expected = expectedNativePointer;
    if (!expected || performance.now() > expected.until) return;
    if (Math.abs(event.clientX - expected.x) <= 2 && Math.abs(event.clientY - expected.y) <= 2) {
      expected.seen = true;
    } else {
      expected.interrupted = true;
    }
  }, true);

  async function handleCommand(message) {
    let result = { ok: false, error: 'unknown_command' };
    if (message.command === 'mine') {
      const control = availableMiningControls()[0];
      if (automationBlocked) {
        result = { ok: false, error: 'automation_blocked' };
      } else if (!control) {
        result = { ok: false, error: 'mining_control_not_found' };
      } else {
        const box = control.getBoundingClientRect();
        result = await requestNativePointerClick(box.left + box.width / 2, box.top + box.height / 2, 'mining');
      }
    }
    send({ type: 'command-result', id: message.id, ok: result.ok, error: result.error ?? null });
  }

  function clearTimers() {
    clearInterval(heartbeatTimer);
    clearInterval(periodicStateTimer);
    heartbeatTimer = null;
    periodicStateTimer = null;
  }

  function connect() {
    socket = new WebSocket(BRIDGE_URL);
    socket.addEventListener('open', () => {
      reconnectAttempt = 0;
      if (firstBridgeConnectedMs === null) firstBridgeConnectedMs = boundedMs(performance.now());
      send({
        type: 'hello',
        bridgeVersion: BRIDGE_VERSION,
        pageOrigin: location.origin,
        capabilities: ['state', 'mine'],
        connectedAt: nowIso()
      });
      heartbeatTimer = setInterval(() => send({ type: 'heartbeat', at: nowIso(), visibility: document.visibilityState }), HEARTBEAT_MS);
      periodicStateTimer = setInterval(() => sendState(true), STATE_REFRESH_MS);
      sendState(true);
    });
    socket.addEventListener('message', event => {
      const message = JSON.parse(event.data);
      if (message?.type === 'command') void handleCommand(message);
    });
    socket.addEventListener('close', () => {
      clearTimers();
      setTimeout(connect, Math.min(30000, 1000 * 2 ** reconnectAttempt++));
    });
  }

  connect();
})();
