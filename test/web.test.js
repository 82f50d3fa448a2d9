const { test, before, after } = require('node:test');
const assert = require('node:assert/strict');
const path = require('node:path');
const { pathToFileURL } = require('node:url');
const { chromium } = require('playwright-core');

// The page as the build puts it beside the program.
const web = pathToFileURL(path.join(__dirname, '..', 'src', 'bin', 'Debug', 'net10.0-windows', 'web')).href;
let browser;
before(async () => { browser = await chromium.launch({ executablePath: '/usr/bin/chromium' }); });
after(() => browser.close());

// Plays the WPF host: gives the page window.chrome.webview.postMessage and keeps what it posts.
async function open(file = 'index.html') {
  const page = await browser.newPage();
  await page.addInitScript(() => {
    window.posted = [];
    window.chrome = window.chrome || {};
    window.chrome.webview = { postMessage: message => window.posted.push(message) };
  });
  await page.goto(`${web}/${file}`);
  return page;
}
const posted = page => page.evaluate(() => window.posted.splice(0));
const call = (page, script) => page.evaluate(script);
const filler = Array(150).fill('filler line').join('\n\n');

test('the page posts ready once the host functions exist', async () => {
  const page = await open();
  assert.deepEqual(await posted(page), ['ready']);
  const names = ['setMarkdown', 'getMarkdown', 'setTheme', 'setSplitRatio', 'undo', 'redo', 'findStart', 'findNext',
    'findPrev', 'findClear', 'goHome', 'goBack', 'goForward'];
  assert.deepEqual(await page.evaluate(n => n.filter(name => typeof window[name] !== 'function'), names), []);
});

test('setMarkdown and getMarkdown round trip, with the preview rendered', async () => {
  const page = await open();
  const text = '# My Title\n\nSome *text* and `code`.\n\n- one\n- two\n';
  await call(page, `setMarkdown(${JSON.stringify(text)})`);
  assert.equal(await call(page, 'getMarkdown()'), text);
  assert.equal(await page.textContent('#preview h1#my-title'), 'My Title');
  assert.equal(await page.locator('#preview li').count(), 2);
});

test('undo and redo walk the typing, and never past setMarkdown', async () => {
  const page = await open();
  await page.click('#source');
  await page.keyboard.type('old document');
  await call(page, "setMarkdown('start')");
  await page.click('#source');
  await page.keyboard.press('End');
  await page.keyboard.type(' more');
  await call(page, 'undo()');
  assert.notEqual(await call(page, 'getMarkdown()'), 'start more');
  await call(page, 'redo()');
  assert.equal(await call(page, 'getMarkdown()'), 'start more');
  await call(page, 'for (let i = 0; i < 20; i++) undo()');
  assert.equal(await call(page, 'getMarkdown()'), 'start');
  assert.equal(await page.textContent('#preview'), 'start\n');
});

test('find counts, selects and wraps, case-insensitive; no match, empty and clear', async () => {
  const page = await open();
  await call(page, `setMarkdown(${JSON.stringify('Apple pie\n' + filler + '\napple (tart)\nAPPLE')})`);
  await posted(page);
  const selected = () => call(page, 'source.value.slice(source.selectionStart, source.selectionEnd)');
  await call(page, "findStart('apple')");
  assert.equal(await selected(), 'Apple');
  await call(page, 'findNext(); findNext(); findNext(); findPrev()');
  assert.deepEqual(await posted(page), ['find:1/3', 'find:2/3', 'find:3/3', 'find:1/3', 'find:3/3']);
  assert.equal(await selected(), 'APPLE');
  assert.ok(await call(page, 'source.scrollTop') > 0, 'the match is scrolled into view');
  await call(page, "findStart('apple (t')");
  assert.equal(await selected(), 'apple (t');
  await call(page, "findStart('pear'); findStart(''); findStart('pie'); findClear(); findNext()");
  assert.deepEqual(await posted(page), ['find:1/1', 'find:0/0', 'find:', 'find:1/1', 'find:']);
});

test('an in-document link scrolls the preview, and Back, Forward and Home walk the places', async () => {
  const page = await open();
  await call(page, `setMarkdown(${JSON.stringify('[Down](#far-away)\n\n' + filler + '\n\n## Far away\n\n' + filler)})`);
  const top = () => call(page, 'preview.scrollTop');
  await page.click('#preview a');
  const heading = await call(page, "document.querySelector('#preview #far-away').offsetTop");
  assert.ok(heading > 0);
  assert.equal(await top(), heading);
  await call(page, 'goBack()');
  assert.equal(await top(), 0);
  await call(page, 'goForward()');
  assert.equal(await top(), heading);
  await call(page, 'goHome()');
  assert.equal(await top(), 0);
  await call(page, 'goBack()');
  assert.equal(await top(), heading);
  assert.match(page.url(), /index\.html$/);
});

test('setTheme switches the colours', async () => {
  const page = await open();
  const back = () => call(page, 'getComputedStyle(document.body).backgroundColor');
  await call(page, "setTheme('light')");
  assert.equal(await back(), 'rgb(255, 255, 255)');
  await call(page, "setTheme('dark')");
  assert.equal(await back(), 'rgb(15, 19, 30)');
});

test('dragging the divider posts the ratio within bounds; setSplitRatio shares the width', async () => {
  const page = await open();
  await posted(page);
  const width = await call(page, 'document.body.clientWidth');
  for (const to of [0.95, 0.3]) {
    const box = await page.locator('#divider').boundingBox();
    await page.mouse.move(box.x + 3, 100);
    await page.mouse.down();
    await page.mouse.move(width * to, 100);
    await page.mouse.up();
  }
  const [first, second] = await posted(page);
  assert.equal(first, 'split:0.85');
  assert.match(second, /^split:0\.\d+$/);
  assert.ok(Math.abs(Number(second.slice(6)) - 0.3) < 0.01);
  await call(page, 'setSplitRatio(0.25)');
  const share = await call(page, 'source.offsetWidth / (source.offsetWidth + preview.offsetWidth)');
  assert.ok(Math.abs(share - 0.25) < 0.01);
});

test('shortcuts in the page are posted to the window', async () => {
  const page = await open();
  await call(page, "setMarkdown('find this word')");
  await page.click('#source');
  await call(page, 'source.setSelectionRange(5, 9)');
  await posted(page);
  for (const key of ['Control+n', 'Control+o', 'Control+s', 'Control+Shift+S', 'Control+Shift+N', 'Control+f'])
    await page.keyboard.press(key);
  assert.deepEqual(await posted(page), ['cmd:new', 'cmd:open', 'cmd:save', 'cmd:saveas', 'focusfind:this']);
  assert.equal(await call(page, 'getMarkdown()'), 'find this word');
});

test('a web link posts openurl and the page stays', async () => {
  const page = await open();
  await call(page, "setMarkdown('[site](https://example.com/page)')");
  await posted(page);
  await page.click('#preview a');
  assert.deepEqual(await posted(page), ['openurl:https://example.com/page']);
  assert.match(page.url(), /index\.html$/);
});

test('an uncaught script error is posted', async () => {
  const page = await open();
  await posted(page);
  await call(page, "setTimeout(() => { throw new Error('boom'); })");
  await page.waitForFunction(() => window.posted.length);
  assert.deepEqual(await posted(page), ['error:Uncaught Error: boom']);
});

test('help.html lists the shortcuts in the theme asked for', async () => {
  for (const [theme, colour] of [['light', 'rgb(255, 255, 255)'], ['dark', 'rgb(15, 19, 30)']]) {
    const page = await open(`help.html?theme=${theme}`);
    assert.equal(await call(page, 'getComputedStyle(document.body).backgroundColor'), colour);
    const text = await page.textContent('body');
    for (const key of ['Ctrl+N', 'Ctrl+O', 'Ctrl+S', 'Ctrl+Shift+S', 'Ctrl+F', 'Shift+Enter', 'Escape'])
      assert.ok(text.includes(key), key);
  }
});
