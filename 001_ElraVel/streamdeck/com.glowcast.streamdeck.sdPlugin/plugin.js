// GlowCast für Stream Deck (Node.js-Plugin, Stream Deck 6.4 und neuer): jede Taste schickt einen
// Befehl des OBS-Docks an GlowCast (POST http://localhost:<port>/steuerung/<aktion>/<wert>, Kopf
// X-GlowCast-Token). Port und Schlüssel legt das Studio beim Installieren als config.json daneben.
// Alle 2 s holt das Plugin GET /steuerung/status: Szenen-Tasten leuchten bei der laufenden Szene,
// „Alerts pausieren“ zeigt die Pause, der Timer die Restzeit, die Stimmung ihren Effekt, der
// Stream-Wächter seine neueste Warnung (ein Druck blendet sie aus wie ✓ im Dock).
// Node schickt keinen Origin-Kopf; GlowCast prüft dann nur Host und Schlüssel.
const net = require('net'), http = require('http'), crypto = require('crypto'), fs = require('fs'), path = require('path');

const BEFEHLE = {
  'szene-start': 'szene/start', 'szene-pause': 'szene/pause', 'szene-ende': 'szene/ende', 'szene-ingame': 'szene/ingame',
  'szene-justchatting': 'szene/justchatting', 'szene-offline': 'szene/offline', 'alert-wiederholen': 'alerts/wiederholen',
  'alert-ueberspringen': 'alerts/ueberspringen', 'alerts-pause': 'alerts/umschalten', 'timer': 'timer/umschalten',
  'shoutout': 'shoutout/letzter', 'test-alert': 'alert/follow', 'moment': 'moment/streamdeck', 'sitzung': 'sitzung'
};
const PRAEFIX = 'com.glowcast.streamdeck.', tasten = {};
let konfig = null, stand = null, schicken = null;

try { const k = JSON.parse(fs.readFileSync(path.join(__dirname, 'config.json'), 'utf8')); if (k.port && k.token) konfig = k; } catch (e) { }

function pult(methode, weg, fertig) {
  if (!konfig) return fertig(false, null);
  const r = http.request({ host: 'localhost', port: konfig.port, path: '/steuerung/' + weg, method: methode,
    headers: { 'X-GlowCast-Token': konfig.token, 'Content-Length': 0 } }, a => {
    let t = '';
    a.setEncoding('utf8');
    a.on('data', d => t += d);
    a.on('end', () => { let d = null; try { d = JSON.parse(t); } catch (e) { } fertig(a.statusCode === 200, d); });
  });
  r.on('error', () => fertig(false, null));
  r.end();
}
function senden(event, context, payload) {
  if (schicken) schicken(JSON.stringify({ event: event, context: context, payload: payload }));
}
function druecken(context, art) {
  let weg = BEFEHLE[art];
  if (art === 'stimmung') {
    // weiter zum nächsten Effekt der Liste, die GlowCast im Status mitschickt
    const e = (stand && stand.effekte) || [], i = e.indexOf(stand && stand.stimmung);
    if (!e.length) return senden('showAlert', context);
    weg = 'stimmung/' + e[(i + 1) % e.length];
  }
  if (art === 'wache') {
    const w = neuesteWarnung();
    if (!w) return;
    weg = 'wache/ok-' + w.id;
  }
  if (!weg) return;
  pult('POST', weg, ok => { senden(ok ? 'showOk' : 'showAlert', context); abfragen(); });
}
function dauer(s) {
  s = Math.max(0, Math.round(s));
  return Math.floor(s / 3600) + ':' + ('0' + Math.floor(s / 60) % 60).slice(-2) + ':' + ('0' + s % 60).slice(-2);
}
// die jüngste Warnung des Stream-Wächters (die mit den wenigsten Sekunden) oder null
function neuesteWarnung() {
  const l = (stand && stand.wache && stand.wache.warnungen) || [];
  return l.reduce((a, w) => !a || w.sekunden < a.sekunden ? w : a, null);
}
// Tastentitel brechen nicht von selbst um: Wörter zu Zeilen von höchstens 12 Zeichen
function umbrechen(t) {
  return t.split(' ').reduce((z, w) => {
    if (z.length && (z[z.length - 1] + ' ' + w).length <= 12) z[z.length - 1] += ' ' + w; else z.push(w);
    return z;
  }, []).join('\n');
}
function zeigen() {
  if (!stand) return;
  Object.keys(tasten).forEach(c => {
    const art = tasten[c];
    if (art.indexOf('szene-') === 0) senden('setState', c, { state: stand.obs && stand.szenen && stand.obs.szene === stand.szenen[art.slice(6)] ? 1 : 0 });
    else if (art === 'alerts-pause') senden('setState', c, { state: stand.alerts && stand.alerts.pausiert ? 1 : 0 });
    else if (art === 'timer') { const t = stand.timer || {}; senden('setTitle', c, { title: t.laeuft ? dauer(t.restSek) + (t.pausiert ? '\n❚❚' : '') : '' }); }
    else if (art === 'stimmung') senden('setTitle', c, { title: stand.stimmung || '' });
    else if (art === 'wache') {
      const w = neuesteWarnung();
      senden('setState', c, { state: w ? 1 : 0 });
      senden('setTitle', c, { title: w ? umbrechen(w.text) : '✓' });
    }
  });
}
function abfragen() {
  if (!Object.keys(tasten).length) return;
  pult('GET', 'status', (ok, d) => { if (ok && d) { stand = d; zeigen(); } });
}
setInterval(abfragen, 2000);

function empfangen(text) {
  const e = JSON.parse(text), art = (e.action || '').replace(PRAEFIX, '');
  if (e.event === 'willAppear') { tasten[e.context] = art; zeigen(); }
  else if (e.event === 'willDisappear') delete tasten[e.context];
  else if (e.event === 'keyDown') druecken(e.context, art);
}

// Die Verbindung zur Stream-Deck-App: ein schlichter Websocket-Client (Textrahmen, Ping), denn
// Node 20 bringt keinen mit. Stream Deck startet das Plugin mit -port, -pluginUUID und
// -registerEvent und beendet es, wenn die Verbindung endet.
function wert(name) { const i = process.argv.indexOf('-' + name); return i >= 0 ? process.argv[i + 1] : null; }
function rahmen(s, op, inhalt) {
  const n = inhalt.length, maske = crypto.randomBytes(4);
  const kopf = n < 126 ? Buffer.from([0x80 | op, 0x80 | n]) : Buffer.from([0x80 | op, 0xFE, n >> 8, n & 255]);
  const b = Buffer.from(inhalt);
  for (let i = 0; i < n; i++) b[i] ^= maske[i % 4];
  s.write(Buffer.concat([kopf, maske, b]));
}
const s = net.connect(Number(wert('port')), '127.0.0.1');
let puffer = Buffer.alloc(0), offen = false;
s.on('connect', () => s.write('GET / HTTP/1.1\r\nHost: 127.0.0.1:' + wert('port') + '\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n'
  + 'Sec-WebSocket-Key: ' + crypto.randomBytes(16).toString('base64') + '\r\nSec-WebSocket-Version: 13\r\n\r\n'));
s.on('data', d => {
  puffer = Buffer.concat([puffer, d]);
  if (!offen) {
    const i = puffer.indexOf('\r\n\r\n');
    if (i < 0) return;
    puffer = puffer.subarray(i + 4);
    offen = true;
    schicken = t => rahmen(s, 1, Buffer.from(t, 'utf8'));
    schicken(JSON.stringify({ event: wert('registerEvent'), uuid: wert('pluginUUID') }));
  }
  for (;;) {
    if (puffer.length < 2) return;
    let n = puffer[1] & 127, k = 2;
    if (n === 126) { if (puffer.length < 4) return; n = puffer.readUInt16BE(2); k = 4; }
    else if (n === 127) { if (puffer.length < 10) return; n = Number(puffer.readBigUInt64BE(2)); k = 10; }
    if (puffer.length < k + n) return;
    const op = puffer[0] & 15, inhalt = puffer.subarray(k, k + n);
    puffer = puffer.subarray(k + n);
    if (op === 1) empfangen(inhalt.toString('utf8'));
    else if (op === 9) rahmen(s, 10, inhalt);
    else if (op === 8) s.end();
  }
});
s.on('close', () => process.exit(0));
s.on('error', () => process.exit(1));
