// Loads the stand-in game page in jsdom at the given URL, evaluates the built bridge script in it
// and plays the window's side of window.chrome.webview as MainWindow does, through a fixed run of
// commands. Prints every message the page posted, as a JSON array.
// Usage: node page-host.js <built script> <channel token> <page URL>
const fs = require('fs');
const path = require('path');
const { JSDOM } = require('jsdom');

const [scriptPath, token, url] = process.argv.slice(2);
const page = fs.readFileSync(path.join(__dirname, 'stubs', 'forgedspace', 'index.html'), 'utf8');
const { window } = new JSDOM(page, { url, runScripts: 'outside-only', pretendToBeVisual: true });
const posted = [];
let safeStopped = true;
// Where the host's click lands: 'at' the requested point, 'elsewhere', or 'none' (not seen).
let pointer = 'at';

const webview = new window.EventTarget();
const deliver = data => setTimeout(() => webview.dispatchEvent(new window.MessageEvent('message', { data })), 0);
webview.postMessage = message => {
  posted.push(message);
  if (message?.nativeChannelToken !== token) return;
  if (message.type === 'native-adapter-ready') {
    deliver({ type: 'native-transport-ready' });
    deliver({ type: 'native-safety', safeStopped });
  } else if (message.type === 'native-input-request') {
    if (pointer !== 'none') {
      const clientX = message.x + (pointer === 'elsewhere' ? 50 : 0);
      window.document.body.dispatchEvent(new window.MouseEvent('pointerdown', { clientX, clientY: message.y, bubbles: true }));
    }
    deliver({ type: 'native-input-result', requestId: message.requestId, ok: true });
  }
};
window.chrome = { webview };

const wait = ms => new Promise(resolve => setTimeout(resolve, ms));
const mine = async (id, where = 'at') => {
  pointer = where;
  deliver({ type: 'command', id, command: 'mine' });
  await wait(50);
};
const control = name => window.document.querySelector(`[name="${name}"]`);

(async () => {
  window.eval(fs.readFileSync(scriptPath, 'utf8'));
  await wait(50);
  await mine('blocked');
  safeStopped = false;
  deliver({ type: 'native-safety', safeStopped });
  await wait(50);
  await mine('clicked');
  await mine('unseen', 'none');
  await mine('interrupted', 'elsewhere');
  control('open-map').disabled = true;
  await wait(400);
  control('start-mining').hidden = true;
  await wait(400);
  control('collect-ore').disabled = true;
  await wait(400);
  await mine('none-left');
  deliver({ type: 'native-transport-disconnected' });
  await wait(50);
  await mine('after-disconnect');
  console.log(JSON.stringify(posted));
  window.close();
})();
