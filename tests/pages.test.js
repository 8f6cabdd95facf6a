// The two pages, each loaded in jsdom with a small window.chrome.webview in place of the host;
// messages cross it as JSON, as they do in WebView2.
const { test } = require('node:test');
const assert = require('node:assert');
const fs = require('node:fs');
const path = require('node:path');
const { JSDOM } = require('jsdom');

const src = path.join(__dirname, '..', 'src', 'STOUniversalTranslator');
const mainHtml = fs.readFileSync(path.join(src, 'MainTranslator.html'), 'utf8');
const overlayCs = fs.readFileSync(path.join(src, 'ChatTranslatorOverlay.cs'), 'utf8');
const overlayHtml = overlayCs.slice(overlayCs.indexOf('Html = """') + 11, overlayCs.lastIndexOf('""";'));

function load(html) {
  const posted = [];
  let listener;
  const dom = new JSDOM(html, {
    runScripts: 'dangerously',
    beforeParse(window) {
      window.chrome = { webview: { postMessage: m => posted.push(JSON.parse(JSON.stringify(m))), addEventListener: (_, fn) => { listener = fn; } } };
    },
  });
  const doc = dom.window.document;
  return { doc, posted, $: id => doc.getElementById(id), host: data => listener({ data }), click: id => doc.getElementById(id).click() };
}

test('main page asks for state, shows it and starts with the chosen settings', () => {
  const page = load(mainHtml);
  assert.deepStrictEqual(page.posted, [{ type: 'chatStateRequest' }]);
  page.host({ type: 'chatTranslatorState', directory: '/logs', file: '/logs/chatlog.log', monitoring: true, overlayVisible: true, paused: true,
    target: 'fr', provider: 'libretranslate', endpoint: 'https://lt.example/translate', clickThrough: true, opacity: 0.5, showOriginal: true, message: 'CHAT LOG FOLDER NOT FOUND', kind: 'error' });
  assert.strictEqual(page.$('target').value, 'fr');
  assert.strictEqual(page.$('provider').value, 'libretranslate');
  assert.strictEqual(page.$('endpoint').value, 'https://lt.example/translate');
  assert.deepStrictEqual([page.$('clickThrough').checked, page.$('showOriginal').checked, page.$('opacity').value], [true, true, '0.5']);
  assert.deepStrictEqual([page.$('file').textContent, page.$('monitorState').textContent, page.$('overlayState').textContent], ['/logs/chatlog.log', 'MONITORING', 'OVERLAY PAUSED']);
  assert.strictEqual(page.$('status').className, 'status error');

  page.$('target').value = 'ja';
  page.$('apiKey').value = 'secret';
  page.click('start');
  assert.deepStrictEqual(page.posted.at(-1), { type: 'chatStart', target: 'ja', provider: 'libretranslate', endpoint: 'https://lt.example/translate', apiKey: 'secret' });
  page.click('pause');
  assert.deepStrictEqual(page.posted.slice(-2), [{ type: 'chatPause' }, { type: 'chatStateRequest' }]);
});

test('main page feed shows translations with escaped text and keeps the last 100', () => {
  const page = load(mainHtml);
  page.host({ type: 'chatTranslatorMessages', messages: [{ Sender: '<b>Pilot</b>', ChannelName: 'Fleet Chat', Original: 'hello', Translation: '[de] hello', Time: '10:15:00' }] });
  assert.strictEqual(page.doc.querySelector('.trans').textContent, '[de] hello');
  assert.strictEqual(page.doc.querySelector('.orig').textContent, 'hello');
  assert.ok(page.doc.querySelector('.sender').textContent.includes('<b>Pilot</b>'));
  assert.strictEqual(page.doc.querySelector('.sender b'), null);
  page.host({ type: 'chatTranslatorMessages', messages: Array.from({ length: 120 }, (_, i) => ({ Sender: 'A', Original: 'm' + i })) });
  assert.strictEqual(page.doc.querySelectorAll('.row').length, 100);
  assert.strictEqual(page.doc.querySelector('.trans').textContent, 'm20');
});

test('overlay files messages by category into four tabs, keeping the last 100 each', () => {
  const page = load(overlayHtml);
  const m = (category, text) => ({ Category: category, Sender: 'A', Original: text, Translation: text });
  page.host({ type: 'messages', messages: [m('CHAT', 'c'), m(' npc ', 'n'), m('Emote', 'e'), m('system', 's'), m('TRADE', 'x')] });
  page.host({ type: 'messages', messages: Array.from({ length: 105 }, (_, i) => m('CHAT', 'chat' + i)) });
  assert.deepStrictEqual(['chatCount', 'npcCount', 'emoteCount', 'systemCount'].map(id => page.$(id).textContent), ['100', '1', '1', '1']);
  assert.strictEqual(page.doc.querySelector('.trans').textContent, 'chat5');
  const shown = [];
  for (const tab of ['tabChat', 'tabNpc', 'tabEmote', 'tabSystem']) {
    page.click(tab);
    shown.push(...[...page.doc.querySelectorAll('.trans')].map(x => x.textContent));
  }
  assert.deepStrictEqual(shown.slice(100), ['n', 'e', 's']);
  assert.ok(!shown.includes('x'));
});

test('overlay shows originals when its state says so', () => {
  const page = load(overlayHtml);
  page.host({ type: 'messages', messages: [{ Category: 'CHAT', Sender: 'A', Original: 'hello', Translation: '[de] hello' }] });
  assert.strictEqual(page.doc.querySelector('.orig'), null);
  page.host({ type: 'state', paused: false, clickThrough: false, opacity: 1, showOriginal: true });
  assert.strictEqual(page.doc.querySelector('.orig').textContent, 'hello');
});
