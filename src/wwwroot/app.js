// The plainest TvPal page: plain script over the local API (shared/api.md), no framework, no build step.
'use strict';
const params = new URLSearchParams(location.search);
const token = params.get('token') || '';
const view = document.getElementById('view');
const detailBox = document.getElementById('detail');
let settings = {};
let screen = '';
// In the app window WebView2 gives the page window.chrome.webview; the main player's picture is behind the page.
const inWindow = !!window.chrome?.webview;

// Makes an element: props starting with "on" are listeners, the rest attributes; children are nodes or text.
function h(tag, props, ...kids) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(props || {})) {
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
    else if (v != null && v !== false) e.setAttribute(k, v);
  }
  for (const k of kids.flat()) if (k != null && k !== false && k !== '') e.append(k);
  return e;
}

// Calls the API with the token; a non-2xx answer throws its `{error}` sentence.
async function api(path, method = 'GET', body) {
  const headers = { Authorization: 'Bearer ' + token };
  if (body !== undefined) headers['Content-Type'] = 'application/json';
  const res = await fetch(path, { method, headers, body: body === undefined ? undefined : JSON.stringify(body) });
  const text = await res.text();
  let data = null;
  try { data = text ? JSON.parse(text) : null; } catch { }
  if (!res.ok) throw new Error((data && data.error) || `${res.status} ${res.statusText}`);
  return data;
}

function say(text) {
  const msg = document.getElementById('msg');
  msg.textContent = text;
  msg.hidden = !text;
}

// A click handler that runs the call and shows its error, if any.
const act = (fn) => () => { say(''); Promise.resolve().then(fn).catch((e) => say(e.message)); };
const play = (req) => act(async () => { await api('/api/player/play', 'POST', req); if (inWindow) watch(); });
const clock = (s) => { s = Math.floor(s); const m = Math.floor(s / 60); return `${Math.floor(m / 60) ? Math.floor(m / 60) + ':' : ''}${String(m % 60).padStart(2, '0')}:${String(s % 60).padStart(2, '0')}`; };
const hm = (t) => new Date(t * 1000).toLocaleTimeString([], { hour: '2-digit', minute: '2-digit', hour12: !settings.clock24h });

// Marks the button whose data-id is `id` among the buttons of `box`.
function mark(box, id) {
  for (const b of box.querySelectorAll('button')) b.classList.toggle('on', b.dataset.id === id);
}

// A column of group buttons; `open(id)` fills the other side.
function groupList(groups, open) {
  return h('div', { class: 'side' }, groups.map((g) =>
    h('button', { 'data-id': g.id, onclick: act(() => open(g.id)) },
      h('span', null, g.name, g.source ? h('small', null, ' · ' + g.source) : null), h('small', null, String(g.count)))));
}

function poster(img, title, sub, progress, onclick) {
  return h('div', { class: 'card', onclick },
    img ? h('img', { src: img, loading: 'lazy', alt: '' }) : h('div', { class: 'noimg' }, title.slice(0, 1)),
    progress > 0 ? h('div', { class: 'prog', style: `width:${Math.round(progress * 100)}%` }) : null,
    h('b', null, title), sub ? h('small', null, String(sub)) : null);
}

// --- screens ---

async function home() {
  const items = await api('/api/continue?limit=24');
  view.append(h('h2', null, 'Continue watching'));
  if (!items.length) view.append(h('p', { class: 'dim' }, 'Nothing started yet. Pick something under Live TV, Movies or Series.'));
  view.append(h('div', { class: 'grid' }, items.map((c) =>
    poster(c.img, c.title, c.subtitle, c.duration > 0 ? c.position / c.duration : 0,
      c.kind === 'series' ? act(() => detail('series', c.id)) : play({ kind: c.kind, id: c.id, episodeId: c.episodeId })))));
}

// Guide and Live TV: groups, and each group's channels with what is on now and next.
async function live() {
  const groups = await api('/api/live/groups');
  const list = h('div', { class: 'list' });
  const open = async (g) => {
    mark(side, g);
    const chans = await api('/api/live/channels?group=' + encodeURIComponent(g));
    const epg = new Map();
    list.replaceChildren(...chans.map((c) => {
      const cell = h('span', { class: 'epg' });
      epg.set(c.id, cell);
      return h('div', { class: 'row', onclick: play({ kind: 'live', id: c.id }) },
        h('span', { class: 'num' }, String(c.num)),
        c.logo ? h('img', { src: c.logo, alt: '' }) : h('span', { class: 'logo' }),
        h('b', null, c.name), cell);
    }));
    if (!chans.length) list.append(h('p', { class: 'dim' }, 'No channels here. Add a playlist under Playlists.'));
    const ids = chans.filter((c) => c.epg).map((c) => c.id);
    for (let i = 0; i < ids.length; i += 100) {
      for (const n of await api('/api/epg/now?ids=' + ids.slice(i, i + 100).join(','))) {
        epg.get(n.id)?.append(
          n.now ? h('span', null, `${hm(n.now.s)}–${hm(n.now.e)} `, h('b', null, n.now.t)) : null,
          n.next ? h('small', null, `Next ${hm(n.next.s)} ${n.next.t}`) : null);
      }
    }
  };
  const side = groupList(groups, open);
  view.append(h('h2', null, screen === 'guide' ? 'Guide' : 'Live TV'), h('div', { class: 'split' }, side, list));
  await open(groups.some((g) => g.id === settings.liveGroup) ? settings.liveGroup : 'all');
}

// Movies or series (`kind` movie or series) into `box`: groups and posters; a poster opens its detail.
async function vod(kind, box) {
  const groups = await api(`/api/vod/${kind}/groups`);
  const grid = h('div', { class: 'grid' });
  const open = async (g) => {
    mark(side, g);
    const page = await api(`/api/vod/${kind}?group=${encodeURIComponent(g)}&limit=300`);
    grid.replaceChildren(...page.items.map((p) => poster(p.img, p.name, p.year, p.progress, act(() => detail(kind, p.id)))));
    if (!page.items.length) grid.append(h('p', { class: 'dim' }, 'Nothing here.'));
    if (page.total > page.items.length) grid.append(h('p', { class: 'dim' }, `The first ${page.items.length} of ${page.total}.`));
  };
  const side = groupList(groups, open);
  box.append(h('div', { class: 'split' }, side, grid));
  await open('all');
}

// A movie or a series with its seasons and episodes, over the screen.
async function detail(kind, id) {
  const d = await api(kind === 'movie' ? '/api/movies/' + id : '/api/series/' + id);
  const facts = [d.year, d.genre, d.rating ? '★ ' + d.rating : null, d.durationSecs ? Math.round(d.durationSecs / 60) + ' min' : null, d.category];
  detailBox.replaceChildren(h('div', null,
    h('button', { class: 'close', onclick: () => { detailBox.hidden = true; } }, 'Close'),
    d.poster ? h('img', { src: d.poster, alt: '' }) : null,
    h('h2', null, d.name),
    h('p', { class: 'dim' }, facts.filter(Boolean).join(' · ')),
    d.plot ? h('p', null, d.plot) : null,
    d.cast ? h('p', { class: 'dim' }, 'Cast: ' + d.cast) : null,
    kind === 'movie' ? h('button', { onclick: play({ kind: 'movie', id }) }, d.position > 30 ? `Resume at ${clock(d.position)}` : 'Play') : null,
    (d.seasons || []).map((s) => h('section', null, h('h3', null, s.name), s.episodes.map((e) =>
      h('div', { class: 'row', onclick: play({ kind: 'episode', id, episodeId: e.id }) },
        h('span', { class: 'num' }, String(e.n)), h('b', null, e.title),
        e.duration > 0 ? h('small', null, `${Math.round(100 * e.position / e.duration)}% watched`) : null))))));
  detailBox.hidden = false;
}

// The video screen: movies and TV shows as two tabs.
async function video() {
  const box = h('div');
  const tabs = h('div', { class: 'tabs' });
  const tab = async (kind) => { mark(tabs, kind); box.replaceChildren(); await vod(kind, box); };
  tabs.append(h('button', { 'data-id': 'movie', onclick: act(() => tab('movie')) }, 'Movies'),
    h('button', { 'data-id': 'series', onclick: act(() => tab('series')) }, 'TV shows'));
  view.append(tabs, box);
  await tab('movie');
}

function refreshText(r) {
  if (!r) return '';
  return r.busy ? `Refreshing ${r.sourceName || ''}: ${r.phase || ''} ${r.message || ''}${r.queued ? ` (${r.queued} waiting)` : ''}` : r.message || '';
}

// The playlists: add an M3U, Xtream or Stalker playlist, refresh or delete one.
async function playlists() {
  const list = h('div');
  const field = (name, label, type = 'text') => h('input', { name, placeholder: label, type });
  const kind = h('select', { name: 'kind' }, h('option', { value: 'm3u' }, 'M3U'), h('option', { value: 'xtream' }, 'Xtream'), h('option', { value: 'stalker' }, 'Stalker portal'));
  const user = field('username', 'Username'), pass = field('password', 'Password', 'password'), mac = field('mac', 'MAC 00:1A:79:…');
  const shape = () => { user.hidden = pass.hidden = kind.value !== 'xtream'; mac.hidden = kind.value !== 'stalker'; };
  kind.addEventListener('change', shape);
  const form = h('form', { class: 'add' }, field('name', 'Name'), kind, field('url', 'Playlist URL or server address'), user, pass, mac, h('button', null, 'Add'));
  form.addEventListener('submit', (ev) => {
    ev.preventDefault();
    act(async () => {
      const body = {};
      for (const [k, v] of new FormData(form)) if (v && !form.elements[k].hidden) body[k] = v;
      await api('/api/sources', 'POST', body);
      form.reset(); shape();
      await load();
    })();
  });
  shape();
  const load = async () => {
    const sources = await api('/api/sources');
    list.replaceChildren(...sources.map((s) => h('div', { class: 'row' },
      h('b', null, s.name), h('span', { class: 'dim' }, s.kind),
      h('span', { style: 'flex:1' }, [s.status, s.statusMessage].filter(Boolean).join(': '),
        s.counts ? h('small', null, ` · ${s.counts.live} channels, ${s.counts.vod} movies, ${s.counts.series} series`) : null),
      h('button', { onclick: act(() => api(`/api/sources/${s.id}/refresh`, 'POST')) }, 'Refresh'),
      h('button', { onclick: act(async () => { if (confirm(`Delete ${s.name}?`)) { await api('/api/sources/' + s.id, 'DELETE'); await load(); } }) }, 'Delete'))));
    if (!sources.length) list.append(h('p', { class: 'dim' }, 'No playlists yet.'));
  };
  view.append(h('h2', null, 'Playlists'), form, h('p', { id: 'refresh', class: 'dim' }, refreshText(await api('/api/sources/refresh'))), list);
  await load();
  playlists.load = load;
}

const screens = { home, guide: live, live, movies: () => vod('movie', view), series: () => vod('series', view), video, playlists };

function show(name) {
  screen = name;
  mark(document.querySelector('nav'), name);
  detailBox.hidden = true;
  document.body.classList.remove('watching');
  view.hidden = false;
  view.replaceChildren();
  say('');
  screens[name]().catch((e) => say(e.message));
}

// --- the player bar ---

// The picture in the app window: the screen hides, the area between the nav and the bar turns transparent and
// its rect goes to the player; a nav button brings the screen back over it.
function watch() {
  detailBox.hidden = true;
  view.hidden = true;
  document.body.classList.add('watching');
  place();
}

function place() {
  const top = document.querySelector('nav').getBoundingClientRect().bottom;
  const bottom = document.getElementById('bar').getBoundingClientRect().top;
  api('/api/player/viewport', 'POST', { x: 0, y: top, w: innerWidth, h: bottom - top, vw: innerWidth, vh: innerHeight }).catch((e) => say(e.message));
}

function bar(s) {
  const it = s.item;
  document.getElementById('now').textContent = it ? it.title + (it.sub_title ? ' – ' + it.sub_title : '') : 'Nothing playing';
  const time = s.duration > 0 ? `${clock(s.position)} / ${clock(s.duration)}` : s.position > 0 ? clock(s.position) : '';
  document.getElementById('state').textContent = [s.status, time, s.error || s.message].filter(Boolean).join(' · ');
  document.getElementById('pause').textContent = s.paused ? 'Resume' : 'Pause';
}

document.getElementById('pause').addEventListener('click', act(() => api('/api/player/pause', 'POST', {})));
document.getElementById('stop').addEventListener('click', act(() => api('/api/player/stop', 'POST')));
addEventListener('resize', () => { if (document.body.classList.contains('watching')) place(); });
for (const b of document.querySelectorAll('nav button')) {
  b.dataset.id = b.dataset.screen;
  b.addEventListener('click', () => show(b.dataset.screen));
}

(async () => {
  try {
    settings = await api('/api/settings');
    bar(await api('/api/player'));
  } catch (e) {
    say(e.message);
  }
  const events = new EventSource('/api/events?token=' + encodeURIComponent(token));
  events.addEventListener('player', (e) => bar(JSON.parse(e.data)));
  events.addEventListener('refresh', (e) => {
    const r = JSON.parse(e.data);
    const line = document.getElementById('refresh');
    if (line) line.textContent = refreshText(r);
    if (screen === 'playlists' && !r.busy) playlists.load?.().catch((err) => say(err.message));
  });
  show(params.get('video') === '1' ? 'video' : settings.startScreen || 'guide');
})();
