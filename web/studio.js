/*
 * Wires the studio page to the host: every change is drawn, sent to the overlay and saved as the
 * draft ({draft, version: 1}); host messages (init, active, next, keys, stats, grade-state,
 * vcr-result, notice, displays, win, quit) update the page.
 */
var draft, displays = [], active = false, painted = false, vcrToken = 0, toastTimer;

function post(message) { chrome.webview.postMessage(message); }
function $(id) { return document.getElementById(id); }
function all(selector) { return Array.prototype.slice.call(document.querySelectorAll(selector)); }
function text(id, value) { $(id).textContent = value; }
function profile() { return draft.profiles[draft.current]; }
function state() { return { draft: draft, version: 1 }; }
function save() { post({ type: 'save', state: state() }); }

function notice(message, problem) {
  var toast = $('toast');
  toast.textContent = message;
  toast.className = 'shown' + (problem ? ' problem' : '');
  clearTimeout(toastTimer);
  toastTimer = setTimeout(function () { toast.className = ''; }, 4000);
}

function newDraft() {
  return {
    profiles: [Renderer.normalize({ name: 'Crosshair 1' })], current: 0, background: 'grove',
    tint: { color: '#FFA352', strength: 12, enabled: false },
    grade: { saturation: 1, brightness: 0, warmth: 0 },
    settings: { eco: true, tray: false, key: 119, cycle: true }
  };
}

function value(input) {
  return input.type === 'checkbox' ? input.checked
    : input.type === 'range' || input.type === 'number' || input.tagName === 'SELECT' && input.dataset.setting ? Number(input.value)
    : input.type === 'color' ? input.value.toUpperCase() : input.value;
}

function fill(selector, attribute, source) {
  all(selector).forEach(function (input) {
    var current = source[input.dataset[attribute]];
    if (input.type === 'checkbox') input.checked = current; else input.value = current;
  });
}

/* Draws the current profile, sends it to the overlay and refreshes the editor. */
function showProfile() {
  var p = profile();
  $('displays').innerHTML = '<option value="">Primary display</option>' + displays.map(function (d) {
    return '<option value="' + d.id.replace(/"/g, '&quot;') + '">' + d.name + ' (' + d.w + '×' + d.h + ', ' + d.hz + ' Hz)</option>';
  }).join('');
  fill('[data-field]', 'field', p);
  $('profiles').innerHTML = '';
  draft.profiles.forEach(function (item, index) {
    var li = document.createElement('li');
    li.textContent = item.name;
    li.className = index === draft.current ? 'on' : '';
    li.onclick = function () { draft.current = index; showProfile(); save(); };
    $('profiles').appendChild(li);
  });
  var image = Renderer.draw($('canvas'), p);
  post({ type: 'bitmap', n: image.n, rgba: Renderer.base64(image.data), x: p.x, y: p.y, device: p.device });
  if (!painted) { painted = true; requestAnimationFrame(function () { post({ type: 'painted' }); }); }
}

function addProfile(p) {
  draft.profiles.push(Renderer.normalize(p));
  draft.current = draft.profiles.length - 1;
  showProfile(); save();
}

function sendTint() { post({ type: 'tint', color: draft.tint.color, strength: draft.tint.strength, enabled: draft.tint.enabled }); }
function sendConfig() { var s = draft.settings; post({ type: 'config', eco: s.eco, tray: s.tray, key: s.key, cycle: s.cycle }); }
function sendGrade(on, update) { post({ type: 'grade', on: on, update: update, matrix: Colors.matrix(draft.grade) }); }
function showBackground() { $('preview').style.backgroundImage = 'url("' + draft.background + '.webp")'; $('background').value = draft.background; }
function setActive(on) { active = on; text('overlay', on ? 'Turn overlay off' : 'Turn overlay on'); }
function setMaximized(on) { $('maximize').innerHTML = Icons[on ? 'restore' : 'maximize']; $('maximize').title = on ? 'Restore' : 'Maximize'; }

var handlers = {
  init: function (m) {
    draft = m.state && m.state.draft && m.state.draft.profiles && m.state.draft.profiles.length ? m.state.draft : newDraft();
    draft.profiles = draft.profiles.map(Renderer.normalize);
    draft.current = Math.min(draft.profiles.length - 1, Math.max(0, draft.current | 0));
    displays = m.displays; setActive(m.active); setMaximized(m.maximized);
    if (m.recovered) notice('Kairo recovered your draft from its backup copy.');
    if (m.loadError) notice('Your saved draft could not be read, so Kairo kept it aside and started a new one.', true);
    fill('[data-tint]', 'tint', draft.tint); fill('[data-grade]', 'grade', draft.grade); fill('[data-setting]', 'setting', draft.settings);
    showBackground(); showProfile(); sendTint(); sendConfig();
  },
  active: function (m) { setActive(m.on); },
  next: function () { draft.current = (draft.current + 1) % draft.profiles.length; showProfile(); save(); },
  displays: function (m) { displays = m.displays; showProfile(); },
  win: function (m) { setMaximized(m.maximized); },
  stats: function (m) { Dashboard.show(m); },
  keys: function (m) {
    var problems = [];
    if (!m.ok) problems.push('The overlay hotkey is used by another program.');
    if (draft.settings.cycle && !m.cycle) problems.push('Ctrl + Alt + P is used by another program.');
    text('keys-status', problems.join(' ') || 'Shortcuts ready.');
    $('keys-status').className = 'status' + (problems.length ? ' problem' : '');
  },
  'grade-state': function (m) {
    $('grade-live').checked = m.on;
    text('grade-status', m.problem || (m.on ? 'Live colours on.' : ''));
    $('grade-status').className = 'status' + (m.problem ? ' problem' : '');
  },
  'vcr-result': function (m) {
    if (m.token !== vcrToken) return;
    $('vcr-cancel').hidden = true;
    if (m.error) { text('vcr-status', m.error); $('vcr-status').className = 'status problem'; return; }
    text('vcr-status', 'Imported ' + m.name + '.'); $('vcr-status').className = 'status';
    addProfile(Valorant.read(m.code, m.name));
  },
  notice: function (m) { notice(m.text, m.problem); },
  quit: function () { post({ type: 'done', state: state() }); }
};

chrome.webview.addEventListener('message', function (event) {
  var handler = handlers[event.data.type];
  if (handler && (draft || event.data.type === 'init' || event.data.type === 'notice')) handler(event.data);
});

all('[data-icon]').forEach(function (element) { element.innerHTML = Icons[element.dataset.icon]; });
all('#tabs button').forEach(function (button) {
  button.onclick = function () {
    all('#tabs button').forEach(function (b) { b.classList.toggle('on', b === button); });
    all('.tab').forEach(function (tab) { tab.classList.toggle('on', tab.id === 'tab-' + button.dataset.tab); });
    Dashboard.watch(button.dataset.tab === 'dashboard');
  };
});
all('[data-field]').forEach(function (input) {
  input.oninput = function () { profile()[input.dataset.field] = value(input); draft.profiles[draft.current] = Renderer.normalize(profile()); showProfile(); save(); };
});
all('[data-tint]').forEach(function (input) { input.oninput = function () { draft.tint[input.dataset.tint] = value(input); sendTint(); save(); }; });
all('[data-setting]').forEach(function (input) { input.onchange = function () { draft.settings[input.dataset.setting] = value(input); sendConfig(); save(); }; });
all('[data-grade]').forEach(function (input) {
  input.oninput = function () { draft.grade[input.dataset.grade] = value(input); if ($('grade-live').checked) sendGrade(true, true); save(); };
});
all('[data-export]').forEach(function (button) { button.onclick = function () { post(Exchange.exported(profile(), button.dataset.export, $('canvas'))); }; });
$('grade-live').onchange = function () { if (this.checked) sendGrade(true, false); else post({ type: 'grade', on: false }); };
$('overlay').onclick = function () { post({ type: 'overlay', on: !active }); };
$('add').onclick = function () { addProfile({ name: 'Crosshair ' + (draft.profiles.length + 1) }); };
$('remove').onclick = function () {
  if (draft.profiles.length < 2) return notice('Keep at least one profile.', true);
  draft.profiles.splice(draft.current, 1); draft.current = Math.max(0, draft.current - 1); showProfile(); save();
};
$('background').onchange = function () { draft.background = this.value; showBackground(); save(); };
$('copy-code').onclick = function () { post({ type: 'clip', text: Valorant.write(profile()) }); };
$('copy-kairo').onclick = function () { post({ type: 'clip', text: Exchange.write(profile()) }); };
$('paste-add').onclick = function () {
  try { addProfile(Exchange.paste($('paste').value)); $('paste').value = ''; } catch (e) { notice(e.message, true); }
};
$('vcr-open').onclick = function () { post({ type: 'vcr-open' }); };
$('vcr-read').onclick = function () {
  var id = Valorant.vcrId($('vcr-id').value);
  if (!id) { text('vcr-status', 'Enter a VCRDB id or a link to a crosshair.'); $('vcr-status').className = 'status problem'; return; }
  vcrToken += 1; $('vcr-cancel').hidden = false; text('vcr-status', 'Loading…'); $('vcr-status').className = 'status';
  post({ type: 'vcr-read', id: id, token: vcrToken });
};
$('vcr-cancel').onclick = function () { vcrToken += 1; this.hidden = true; text('vcr-status', ''); post({ type: 'vcr-cancel' }); };
$('minimize').onclick = function () { post({ type: 'minimize' }); };
$('maximize').onclick = function () { post({ type: 'maximize' }); };
$('close').onclick = function () { post({ type: 'close' }); };
$('notices-open').onclick = function () {
  fetch('notices.txt').then(function (r) { return r.text(); }).then(function (t) { $('notices').querySelector('pre').textContent = t; $('notices').showModal(); });
};
$('notices-close').onclick = function () { $('notices').close(); };
post({ type: 'ready' });
