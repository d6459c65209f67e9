/*
 * GlowCast – das gemeinsame Skript aller Overlay-Seiten.
 *
 * Eine Seite bindet ein:
 *   <link rel="stylesheet" href="/gemeinsam/glowcast.css">
 *   <script src="/gemeinsam/glowcast.js"></script>
 * und ruft einmal:
 *   GC.start({ chat: function (d) {…}, einstellungen: function (e) {…} }, function demo() {…});
 *
 * GC.start(handler, demo, seite)
 *   Lädt gemeinsam/texte.json, verbindet sich mit dem Ereignisstrom
 *   /ereignisse?seite=<seite> (Vorgabe: der Dateiname der Seite, z. B. "chat.html";
 *   EventSource verbindet sich selbst neu) und ruft je Ereignis handler[typ](daten).
 *   Nach dem Verbinden schickt der Server den Stand: "einstellungen", "sitzung" und die
 *   Stand-Ereignisse der Module (level, timer, hype …). Mit ?demo=1 ruft GC danach
 *   demo() auf – die Seite spielt darin Beispiel-Ereignisse über GC.ausloesen ab.
 *   Ohne Server (Datei geöffnet) bekommt die Seite GC.VORGABE als Einstellungen.
 * GC.ausloesen(typ, daten)   ein Ereignis wie vom Server durchreichen (Demo, Tests).
 * GC.einst                   die letzten Einstellungen (Einstellungen.Oeffentlich),
 *                            GC.sitzung die letzte Sitzung (Sitzung.Objekt).
 * GC.premium                 false ohne Pro oder mit ?lizenz=basic (Vorschau als Basic).
 * GC.demo                    true mit ?demo=1.
 * GC.param(name, vorgabe)    ein Parameter der Adresse (?pos=… ).
 * GC.T(deutsch, werte)       fester Text in einst.sprache aus texte.json; ein eigener Text
 *                            (einst.texteEigen[deutsch]) geht vor; {name} usw. werden aus
 *                            werte gefüllt. Jeder so gezeigte Text gehört in texte.json:
 *                            {"de", "en", "es", "pt", "fr", "orte": [Seite ohne .html]}, die
 *                            Seite selbst unter "seiten"; Texte aus Tabellen einer Seite nennt
 *                            dort ein Kommentar /* texte: a | b *\/.
 * GC.zahl(n), GC.geld(n, waehrung)   Zahl/Betrag im Format der Sprache.
 * GC.daten(pfad, werte)      fetch von /daten/<pfad>?werte als JSON → Promise.
 * GC.el(tag, klasse, text)   kleines Element bauen (Text, nie HTML).
 * GC.medien(name)            Adresse eines eigenen Alert-Mediums (/medien/<name>).
 *
 * Was GC selbst anwendet: einstellungen (Design-Stylesheet /varianten/<variante>/stil.css,
 * data-thema, data-format "hoch" = 1080×1920, eigene farben oder sonst die des Designs,
 * spielfarbe überschreibt sie live, level → Leuchtstärke --gc-glanz), szene
 * {aktion:"neu-laden"} lädt die Seite neu. Die Bühne ist das Element .gc-buehne.
 */
(function () {
  'use strict';
  var q = new URLSearchParams(location.search);
  var GC = window.GC = {
    einst: null, sitzung: null, premium: true,
    demo: q.get('demo') === '1', basic: q.get('lizenz') === 'basic',
    VORGABE: {
      name: 'StreamerName', untertitel: 'Gaming · Chill · Community', variante: 'synthwave', thema: 'neon',
      sprache: 'de', format: 'quer', farben: null, texteEigen: {}, alertMedien: {}, socials: [], zeitplan: [],
      texte: { start: "Gleich geht's los", pause: 'Gleich zurück', ende: 'Danke fürs Zuschauen!',
        ticker: 'Folgen nicht vergessen ✦ Danke für euren Support', offline: 'Bis zum nächsten Stream' },
      countdownZiel: '', chat: { max: 12, ausblendenNachSek: 60, position: 'links' },
      alerts: { dauerSek: 7, ton: true, lautstaerke: 0.6 }, tts: { lautstaerke: 0.9 }, alertPause: false, premium: true
    }
  };
  var katalog = {}, handler = {}, spielfarbe = null, gestartet = false;
  var GEBIETE = { de: 'de-DE', en: 'en-US', es: 'es-ES', pt: 'pt-BR', fr: 'fr-FR' };

  GC.param = function (n, v) { var w = q.get(n); return w === null || w === '' ? v : w; };

  GC.T = function (de, werte) {
    var e = GC.einst || GC.VORGABE, eigen = e.texteEigen && e.texteEigen[de], k = katalog[de];
    var t = eigen || (k && (k[e.sprache] || k.en)) || de;
    return t.replace(/\{(\w+)\}/g, function (m, n) { return werte && werte[n] != null ? werte[n] : m; });
  };

  function gebiet() { return GEBIETE[(GC.einst || GC.VORGABE).sprache] || 'de-DE'; }
  GC.zahl = function (n) { return new Intl.NumberFormat(gebiet(), { maximumFractionDigits: 2 }).format(n || 0); };
  GC.geld = function (n, w) {
    try { if (w) return new Intl.NumberFormat(gebiet(), { style: 'currency', currency: w }).format(n || 0); } catch (x) { }
    return GC.zahl(n);
  };

  GC.el = function (tag, klasse, text) {
    var e = document.createElement(tag);
    if (klasse) e.className = klasse;
    if (text != null) e.textContent = text;
    return e;
  };

  GC.medien = function (name) { return '/medien/' + encodeURIComponent(name); };

  GC.daten = function (pfad, werte) {
    var s = new URLSearchParams(werte || {}).toString();
    return fetch('/daten/' + pfad + (s ? '?' + s : ''), { cache: 'no-store' })
      .then(function (r) { if (!r.ok) throw new Error(r.status); return r.json(); });
  };

  GC.ausloesen = function (typ, d) {
    d = d || {};
    if (typ === 'einstellungen') einstellungen(d);
    else if (typ === 'sitzung') GC.sitzung = d;
    else if (typ === 'spielfarbe') { spielfarbe = d && d.primaer ? d : null; farben(); }
    else if (typ === 'level') glanz(d);
    else if (typ === 'szene' && d.aktion === 'neu-laden') { location.reload(); return; }
    if (handler[typ]) try { handler[typ](d); } catch (x) { console.error(typ, x); }
  };

  function einstellungen(e) {
    if (GC.basic) { e.premium = false; e.farben = null; e.alertMedien = {}; e.aktionen = []; }
    GC.einst = e;
    GC.premium = e.premium !== false;
    var h = document.documentElement, v = e.variante || 'synthwave';
    h.lang = e.sprache || 'de';
    h.setAttribute('data-thema', e.thema || 'neon');
    h.setAttribute('data-format', e.format === 'hoch' ? 'hoch' : 'quer');
    h.setAttribute('data-variante', v);
    var l = document.getElementById('gc-variante');
    if (!l) { l = GC.el('link'); l.id = 'gc-variante'; l.rel = 'stylesheet'; document.head.appendChild(l); }
    if (l.getAttribute('href') !== '/varianten/' + v + '/stil.css') l.setAttribute('href', '/varianten/' + v + '/stil.css');
    farben();
    passen();
  }

  // eigene Farben (Pro) oder Spielfarbe; sonst gelten die Farben des Designs
  function farben() {
    var f = spielfarbe || (GC.einst && GC.einst.farben), s = document.documentElement.style;
    ['primaer', 'sekundaer', 'akzent'].forEach(function (k) {
      if (f && f[k]) s.setProperty('--gc-' + k, f[k]); else s.removeProperty('--gc-' + k);
    });
  }

  // Stream-Level: jede Stufe leuchtet stärker
  function glanz(d) {
    var stufe = d && d.aktiv ? d.stufe || 1 : 1;
    document.documentElement.style.setProperty('--gc-glanz', String(1 + (stufe - 1) * 0.35));
    document.documentElement.setAttribute('data-stufe', stufe);
  }

  // die Bühne (1920×1080 bzw. 1080×1920) auf das Fenster einpassen – in OBS ist das 1:1
  function passen() {
    var b = document.querySelector('.gc-buehne');
    if (!b) return;
    var hoch = document.documentElement.getAttribute('data-format') === 'hoch';
    var s = Math.min(innerWidth / (hoch ? 1080 : 1920), innerHeight / (hoch ? 1920 : 1080));
    b.style.transform = Math.abs(s - 1) < 0.01 ? '' : 'scale(' + s + ')';
  }
  addEventListener('resize', passen);

  function verbinden(seite) {
    var es, erst = true;
    try { es = new EventSource('/ereignisse?seite=' + encodeURIComponent(seite)); }
    catch (x) { GC.ausloesen('einstellungen', JSON.parse(JSON.stringify(GC.VORGABE))); demo(); return; }
    es.onmessage = function (m) { empfangen('message', m); };
    es.onerror = function () {
      if (erst && !GC.einst) { erst = false; GC.ausloesen('einstellungen', JSON.parse(JSON.stringify(GC.VORGABE))); demo(); }
      // abgewiesen (kein 200): EventSource gibt auf – dann selbst neu versuchen
      if (es.readyState === 2) setTimeout(function () { verbinden(seite); }, 5000);
    };
    var bekannt = {};
    function empfangen(typ, m) {
      var d; try { d = JSON.parse(m.data); } catch (x) { return; }
      GC.ausloesen(typ, d);
      if (typ === 'einstellungen' && erst) { erst = false; demo(); }
    }
    // EventSource meldet benannte Ereignisse nur an eigens angemeldete Empfänger
    ['einstellungen', 'sitzung', 'spielfarbe', 'level', 'szene'].concat(Object.keys(handler)).forEach(function (t) {
      if (bekannt[t]) return;
      bekannt[t] = true;
      es.addEventListener(t, function (m) { empfangen(t, m); });
    });
  }

  var demoFn = null;
  function demo() { if (GC.demo && demoFn) { var f = demoFn; demoFn = null; setTimeout(f, 400); } }

  GC.start = function (h, d, seite) {
    if (gestartet) return;
    gestartet = true;
    handler = h || {};
    demoFn = d || null;
    passen();
    fetch('/gemeinsam/texte.json').then(function (r) { return r.json(); }).then(function (j) {
      (j.texte || []).forEach(function (t) { katalog[t.de] = t; });
    }).catch(function () { }).then(function () {
      verbinden(seite || location.pathname.split('/').pop() || 'index.html');
    });
  };
})();
