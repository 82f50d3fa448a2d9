const source = document.getElementById('source');
const preview = document.getElementById('preview');
const divider = document.getElementById('divider');
const post = message => window.chrome?.webview?.postMessage(message);

window.addEventListener('error', e => post('error:' + e.message));

marked.use(markedGfmHeadingId.gfmHeadingId());
const render = () => { preview.innerHTML = marked.parse(source.value); };
source.addEventListener('input', render);

window.setMarkdown = text => {
  source.value = text;
  render();
};
window.getMarkdown = () => source.value;
window.setTheme = theme => { document.documentElement.className = theme; };
window.setSplitRatio = r => {
  document.body.style.gridTemplateColumns = `minmax(0, ${r}fr) 6px minmax(0, ${1 - r}fr)`;
};
window.undo = () => { source.focus(); document.execCommand('undo'); };
window.redo = () => { source.focus(); document.execCommand('redo'); };

// Search: the matches are looked up again at each step, so edits in between are seen.
let pattern = null;
let current = 0;
function showMatch(step) {
  const matches = [...source.value.matchAll(pattern)];
  if (!matches.length) return post('find:0/0');
  current = (current + step + matches.length) % matches.length;
  const match = matches[current];
  source.focus();
  source.setSelectionRange(match.index, match.index + match[0].length);
  post(`find:${current + 1}/${matches.length}`);
}
window.findStart = q => {
  if (!q) return window.findClear();
  pattern = new RegExp(q.replace(/[.*+?^${}()|[\]\\]/g, '\\$&'), 'gi');
  current = 0;
  showMatch(0);
};
window.findNext = () => pattern && showMatch(1);
window.findPrev = () => pattern && showMatch(-1);
window.findClear = () => {
  pattern = null;
  post('find:');
};

// Preview navigation: the places visited, as scroll positions, and the one shown.
const places = [0];
let place = 0;
function goTo(top) {
  places[place] = preview.scrollTop;
  preview.scrollTop = top;
  places.splice(++place, places.length, preview.scrollTop);
}
function walk(step) {
  if (place + step < 0 || place + step >= places.length) return;
  places[place] = preview.scrollTop;
  place += step;
  preview.scrollTop = places[place];
}
window.goHome = () => goTo(0);
window.goBack = () => walk(-1);
window.goForward = () => walk(1);

preview.addEventListener('click', e => {
  const link = e.target.closest('a[href]');
  if (!link) return;
  e.preventDefault();
  const href = link.getAttribute('href');
  if (href.startsWith('#')) {
    const heading = preview.querySelector('#' + CSS.escape(decodeURIComponent(href.slice(1))));
    if (heading) goTo(heading.offsetTop);
  } else if (/^https?:\/\//i.test(href)) {
    post('openurl:' + href);
  }
});

function dragTo(e) {
  const r = Math.min(0.85, Math.max(0.15, e.clientX / document.body.clientWidth));
  window.setSplitRatio(r);
  return r;
}
divider.addEventListener('pointerdown', e => divider.setPointerCapture(e.pointerId));
divider.addEventListener('pointermove', e => divider.hasPointerCapture(e.pointerId) && dragTo(e));
divider.addEventListener('pointerup', e => divider.hasPointerCapture(e.pointerId) && post('split:' + dragTo(e)));

// The browser's accelerator keys are off and the window doesn't see keys the page has: hand them on.
const commands = { n: 'cmd:new', o: 'cmd:open', s: 'cmd:save' };
document.addEventListener('keydown', e => {
  if (!e.ctrlKey) return;
  const key = e.key.toLowerCase();
  let message = e.shiftKey ? key === 's' && 'cmd:saveas' : commands[key];
  if (key === 'f') message = 'focusfind:' + source.value.slice(source.selectionStart, source.selectionEnd);
  if (!message) return;
  e.preventDefault();
  post(message);
});

post('ready');
