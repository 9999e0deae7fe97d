// The page of the main window. Every action posts a JSON message to the host (src/Host/JsBridge.cs)
// and every reply arrives as a message whose "type" picks the handler below.
'use strict';
const $ = id => document.getElementById(id);
const post = msg => window.chrome.webview.postMessage(msg);
const newId = () => crypto.randomUUID().replace(/-/g, '');
const BUILT_IN_SCENES = [['chat', '对话'], ['translate', '翻译'], ['proofread', '校对'], ['summary', '总结']];

let settings = null;
let session = null;
let attached = [];
let task = null;
let chat = null;
let update = null;

function toast(text) {
  const t = $('toast');
  t.textContent = text;
  t.hidden = false;
  clearTimeout(toast.timer);
  toast.timer = setTimeout(() => { t.hidden = true; }, 3500);
}

function fmtTime(sec) {
  const s = Math.floor(sec), ms = Math.round((sec - s) * 1000);
  const p = (n, w = 2) => String(n).padStart(w, '0');
  return `${p(Math.floor(s / 3600))}:${p(Math.floor(s / 60) % 60)}:${p(s % 60)}.${p(ms, 3)}`;
}

// ---- sessions ----

function newSession() {
  const now = Date.now();
  session = { id: newId(), title: '新会话', titleLocked: false, createdAt: now, updatedAt: now, messages: [] };
  renderMessages();
}

function saveSession() {
  if (!session.messages.length) return;
  if (!session.titleLocked) {
    const first = session.messages.find(m => m.content);
    if (first) session.title = first.content.trim().slice(0, 20) || session.title;
  }
  session.updatedAt = Date.now();
  post({ type: 'session.save', session });
  post({ type: 'session.list' });
}

function addMessage(msg) {
  session.messages.push(msg);
  renderMessages();
  saveSession();
}

function renderMessages() {
  const box = $('messages');
  box.innerHTML = '';
  for (const m of session.messages) box.appendChild(messageEl(m));
  box.scrollTop = box.scrollHeight;
}

function messageEl(m) {
  const div = document.createElement('div');
  div.className = 'msg ' + (m.role === 'user' ? 'user' : 'ai');
  if (m.taskFile) div.appendChild(Object.assign(document.createElement('div'), { className: 'muted', textContent: m.taskFile }));
  const body = document.createElement('pre');
  body.textContent = m.content || '';
  div.appendChild(body);
  return div;
}

function renderSessionList(list, hits) {
  const ul = $('sessions');
  ul.innerHTML = '';
  for (const s of list) {
    const li = document.createElement('li');
    li.className = s.id === session.id ? 'active' : '';
    const box = Object.assign(document.createElement('input'), { type: 'checkbox', value: s.id });
    const title = Object.assign(document.createElement('span'), { className: 'title', textContent: s.title });
    title.onclick = () => post({ type: 'session.get', sessionId: s.id });
    li.append(box, title);
    if (hits) li.appendChild(Object.assign(document.createElement('div'), { className: 'muted', textContent: s.snippet || '' }));
    for (const [label, action] of [['✎', 'rename'], ['⤓', 'export'], ['🗑', 'delete']]) {
      const b = Object.assign(document.createElement('button'), { textContent: label, className: 'mini' });
      b.onclick = () => {
        if (action === 'rename') {
          const name = prompt('新名称', s.title);
          if (name && name.trim()) post({ type: 'session.rename', sessionId: s.id, title: name.trim() });
        } else if (action === 'export') post({ type: 'session.export', sessionId: s.id });
        else if (confirm('删除这个会话？')) {
          post({ type: 'session.delete', sessionId: s.id });
          if (s.id === session.id) newSession();
        }
      };
      li.appendChild(b);
    }
    ul.appendChild(li);
  }
}

// ---- chat ----

function renderScenes() {
  const sel = $('scene');
  const current = sel.value;
  sel.innerHTML = '';
  const custom = (settings && settings.customScenes || []).map(c => [c.key, c.label]);
  for (const [key, label] of BUILT_IN_SCENES.concat(custom)) sel.add(new Option(label, key));
  if (current) sel.value = current;
}

function sendChat() {
  const text = $('input').value;
  if (!text.trim() || chat) return;
  const history = session.messages.filter(m => m.content).map(m => ({ role: m.role, content: m.content }));
  addMessage({ role: 'user', content: text });
  chat = { requestId: newId(), msg: { role: 'ai', content: '' } };
  session.messages.push(chat.msg);
  renderMessages();
  $('input').value = '';
  $('btnCancel').hidden = false;
  post({ type: 'chat.send', requestId: chat.requestId, text, scene: $('scene').value, history });
}

function endChat(error) {
  if (!chat) return;
  if (error) chat.msg.content += (chat.msg.content ? '\n' : '') + '⚠ ' + error;
  renderMessages();
  saveSession();
  chat = null;
  $('btnCancel').hidden = true;
}

// ---- recognition tasks ----

function startTask(taskId, mode, title) {
  task = { id: taskId, mode, lines: [], timed: [], items: [], region: null, files: [] };
  $('taskPanel').hidden = false;
  $('taskTitle').textContent = title;
  $('taskNote').textContent = '';
  $('taskText').textContent = '';
  $('items').innerHTML = '';
  $('frames').innerHTML = '';
  $('frameTools').hidden = true;
  $('taskProgress').value = 0;
  $('btnStop').disabled = false;
}

function taskText() {
  if (task.timed.length && task.timed.every(t => t.t >= 0)) return task.timed.map(t => `[${fmtTime(t.t)}] ${t.text}`).join('\n');
  return task.lines.join('\n');
}

function srtText() {
  const cues = task.timed.filter(t => t.t >= 0);
  const srt = s => fmtTime(s).replace('.', ',');
  return cues.map((c, i) => `${i + 1}\n${srt(c.t)} --> ${srt(i + 1 < cues.length ? cues[i + 1].t : c.t + 2)}\n${c.text}\n`).join('\n');
}

// The batch entry for file i, made on its first event.
function itemAt(i) {
  return task.items[i] || (task.items[i] = { fileName: task.files[i] || '', text: '', timed: [] });
}

function exportedToast(m) {
  toast(m.ok ? '已导出到 ' + m.path : m.cancelled ? '已取消导出' : m.message);
}

function onTaskText(m) {
  const sec = m.startSec ?? -1;
  if (m.itemIndex !== undefined) {
    const item = itemAt(m.itemIndex);
    item.timed.push({ t: sec, text: m.text });
    item.text += (item.text ? '\n' : '') + m.text;
    renderItems();
  }
  task.lines.push(m.text);
  task.timed.push({ t: sec, text: m.text });
  $('taskText').textContent = taskText();
}

function renderItems() {
  const ol = $('items');
  ol.innerHTML = '';
  task.items.forEach(item => {
    if (!item) return;
    const li = document.createElement('li');
    li.textContent = `${item.fileName} ${item.state ? '[' + item.state + ']' : ''} ${item.error || ''}`;
    if (item.text) li.appendChild(Object.assign(document.createElement('pre'), { textContent: item.text }));
    ol.appendChild(li);
  });
}

function showFrames(urls) {
  const box = $('frames');
  box.innerHTML = '';
  for (const url of urls.filter(Boolean)) {
    const wrap = document.createElement('div');
    wrap.className = 'frame';
    const img = Object.assign(document.createElement('img'), { src: url, draggable: false });
    const sel = document.createElement('div');
    sel.className = 'sel';
    wrap.append(img, sel);
    wrap.onmousedown = e => {
      const r = img.getBoundingClientRect();
      const x0 = (e.clientX - r.left) / r.width, y0 = (e.clientY - r.top) / r.height;
      document.querySelectorAll('.frame .sel').forEach(s => { s.style.display = 'none'; });
      const move = ev => {
        const x1 = Math.min(1, Math.max(0, (ev.clientX - r.left) / r.width));
        const y1 = Math.min(1, Math.max(0, (ev.clientY - r.top) / r.height));
        task.region = { x: Math.min(x0, x1), y: Math.min(y0, y1), w: Math.abs(x1 - x0), h: Math.abs(y1 - y0) };
        Object.assign(sel.style, { display: 'block', left: task.region.x * 100 + '%', top: task.region.y * 100 + '%', width: task.region.w * 100 + '%', height: task.region.h * 100 + '%' });
      };
      const up = () => { removeEventListener('mousemove', move); removeEventListener('mouseup', up); };
      addEventListener('mousemove', move);
      addEventListener('mouseup', up);
    };
    box.appendChild(wrap);
  }
  $('frameTools').hidden = false;
}

function finishTask(note) {
  $('btnStop').disabled = true;
  $('frameTools').hidden = true;
  $('taskNote').textContent = note;
  const content = task.items.length ? task.items.filter(Boolean).map(i => `【${i.fileName}】\n${i.text || i.error || ''}`).join('\n\n') : taskText();
  if (!content) return;
  addMessage({
    role: 'ai', content, taskKind: task.mode, taskFile: task.files.join('、') || undefined,
    timed: task.timed.some(t => t.t >= 0) ? task.timed : undefined,
    items: task.items.length ? task.items.filter(Boolean) : undefined
  });
}

function exportTask(format) {
  if (!task) return;
  const text = format === 'srt' ? srtText() : taskText();
  post({ type: 'task.export', taskId: task.id, text, format, fileName: task.files.length === 1 ? task.files[0] : '', label: task.mode === 'screen' ? '屏幕识别' : '' });
}

// ---- settings ----

function sceneRow(scene) {
  const row = document.createElement('div');
  row.className = 'scene';
  row.dataset.key = scene.key || '';
  row.innerHTML = '<input class="label" placeholder="名称"><textarea class="prompt" placeholder="提示词"></textarea>' +
    '<label><input class="hist" type="checkbox"> 带上下文</label><button type="button" class="mini">✕</button>';
  row.querySelector('.label').value = scene.label || '';
  row.querySelector('.prompt').value = scene.prompt || '';
  row.querySelector('.hist').checked = scene.useHistory !== false;
  row.querySelector('button').onclick = () => row.remove();
  $('customScenes').appendChild(row);
}

function fillSettings(s, version) {
  settings = s;
  $('appVersion').textContent = version ? 'v' + version : '';
  const form = $('settingsForm');
  for (const el of form.elements) {
    if (!el.name || !(el.name in s)) continue;
    if (el.type === 'checkbox') el.checked = !!s[el.name];
    else el.value = s[el.name];
  }
  $('customScenes').innerHTML = '';
  (s.customScenes || []).forEach(sceneRow);
  document.documentElement.dataset.theme = s.theme === 'system'
    ? (matchMedia('(prefers-color-scheme: dark)').matches ? 'dark' : 'light') : s.theme;
  renderScenes();
}

function saveSettings() {
  const next = Object.assign({}, settings);
  for (const el of $('settingsForm').elements) {
    if (!el.name || !(el.name in next)) continue;
    next[el.name] = el.type === 'checkbox' ? el.checked : el.type === 'number' ? Number(el.value) : el.value;
  }
  next.customScenes = [...document.querySelectorAll('#customScenes .scene')].map(r => ({
    key: r.dataset.key, label: r.querySelector('.label').value, prompt: r.querySelector('.prompt').value, useHistory: r.querySelector('.hist').checked
  }));
  post({ type: 'settings.save', settings: next });
  $('settingsDialog').close();
}

// ---- replies from the host ----

const handlers = {
  'auth.status': m => {
    $('authText').textContent = m.loggedIn
      ? `${m.nickname || '已登录'} · ${m.memberActive ? '会员至 ' + m.endDate : '未开通会员'}` : '未登录';
    $('btnLogin').hidden = m.loggedIn;
    $('btnLogout').hidden = !m.loggedIn;
    if (m.loggedIn) { post({ type: 'profile.account' }); post({ type: 'ai.quota' }); } else { $('accountId').textContent = ''; $('quotaText').textContent = ''; }
  },
  'profile.account': m => { $('accountId').textContent = m.userId ? 'ID ' + m.userId : ''; },
  'ai.quota': m => { $('quotaText').textContent = m.available ? `今日 AI 剩余 ${m.remaining}/${m.dailyLimit} 次` : ''; },
  'auth.paid': m => toast(m.ok ? `开通成功，会员至 ${m.endDate}` : m.message),
  'chat.chunk': m => {
    if (!chat || m.requestId !== chat.requestId) return;
    chat.msg.content += m.content;
    renderMessages();
  },
  'chat.done': m => { if (chat && m.requestId === chat.requestId) endChat(m.cancelled ? '已停止' : null); },
  'chat.error': m => {
    if (!chat || m.requestId !== chat.requestId) return toast(m.message);
    endChat(m.message);
    if (m.quotaExhausted) post({ type: 'ai.quota' });
  },
  'session.list': m => { if (!$('search').value.trim()) renderSessionList(m.sessions); },
  'session.search': m => { if (m.query === $('search').value.trim()) renderSessionList(m.hits, true); },
  'session.detail': m => {
    if (!m.session) return toast('会话不存在');
    session = m.session;
    renderMessages();
    post({ type: 'session.list' });
  },
  'session.exported': exportedToast,
  'task.picked': m => {
    attached = m.filePaths || [];
    $('attached').textContent = attached.length ? '已选：' + attached.join('、') + (m.skipped ? `（跳过 ${m.skipped} 个视频，图片和视频不能混选）` : '') : '';
  },
  'task.started': m => {
    startTask(m.taskId, m.mode, m.mode === 'screen' ? (m.once ? '截图识别' : '屏幕连续识别') : '文件识别');
    task.files = m.filePaths || (m.filePath ? [m.filePath] : []);
    task.files = task.files.map(f => f.split(/[\\/]/).pop());
  },
  'task.text': m => { if (task && m.taskId === task.id) onTaskText(m); },
  'task.progress': m => {
    if (!task || m.taskId !== task.id) return;
    $('taskProgress').max = m.total || 1;
    $('taskProgress').value = m.current;
    if (m.itemIndex !== undefined) $('taskNote').textContent = `第 ${m.itemIndex}/${m.itemTotal} 个`;
  },
  'task.note': m => { if (task && m.taskId === task.id) $('taskNote').textContent = m.note; },
  'task.frames': m => { if (task && m.taskId === task.id) showFrames(m.frames); },
  'task.item': m => {
    if (!task || m.taskId !== task.id) return;
    task.items[m.index] = { fileName: m.fileName, text: m.text, error: m.error || undefined };
    if (m.text) task.lines.push(m.text);
    renderItems();
  },
  'task.itemstate': m => {
    if (!task || m.taskId !== task.id) return;
    const item = itemAt(m.index);
    item.state = m.state;
    item.error = m.error || undefined;
    renderItems();
  },
  'task.done': m => { if (task && m.taskId === task.id) finishTask(m.cancelled ? (m.reason || '已停止') : '完成'); },
  'task.error': m => {
    if (m.needAuth) toast(m.message + '（请在左下角登录或开通会员）');
    else toast(m.message);
    if (task && m.taskId === task.id) finishTask('出错：' + m.message);
  },
  'task.exported': exportedToast,
  'settings.current': m => fillSettings(m.settings, m.appVersion),
  'update.status': m => {
    if (!m.available) {
      $('updateResult').textContent = m.error ? '检查失败：' + m.error : `已是最新版本 v${m.current}`;
      return;
    }
    update = m;
    $('updateResult').textContent = '有新版本 v' + m.latest;
    $('updateText').textContent = `发现新版本 v${m.latest}（当前 v${m.current}）${m.changelog ? '：' + m.changelog : ''}`;
    $('updateBar').hidden = false;
  },
  'window.state': m => { $('btnMax').textContent = m.maximized ? '❐' : '□'; }
};

window.chrome.webview.addEventListener('message', e => {
  const m = typeof e.data === 'string' ? JSON.parse(e.data) : e.data;
  const handler = handlers[m.type];
  if (handler) handler(m);
});

// ---- controls ----

$('titlebar').onmousedown = e => { if (e.target.tagName !== 'BUTTON') post({ type: 'window.startDrag' }); };
$('titlebar').ondblclick = e => { if (e.target.tagName !== 'BUTTON') post({ type: 'window.toggleMaximize' }); };
$('btnMin').onclick = () => post({ type: 'window.minimize' });
$('btnMax').onclick = () => post({ type: 'window.toggleMaximize' });
$('btnClose').onclick = () => post({ type: 'window.close' });
$('btnSettings').onclick = () => { post({ type: 'settings.get' }); $('updateResult').textContent = ''; $('settingsDialog').showModal(); };
$('btnSaveSettings').onclick = saveSettings;
$('btnAddScene').onclick = () => sceneRow({});
$('btnCheckUpdate').onclick = () => { $('updateResult').textContent = '检查中…'; post({ type: 'update.check' }); };
$('btnUpdateOpen').onclick = () => post({ type: 'update.open', url: update.download });
$('btnUpdateSkip').onclick = () => { post({ type: 'update.skip', version: update.latest }); $('updateBar').hidden = true; };
$('btnUpdateHide').onclick = () => { $('updateBar').hidden = true; };
$('btnNew').onclick = () => { newSession(); post({ type: 'session.list' }); };
$('search').oninput = () => {
  const q = $('search').value.trim();
  post(q ? { type: 'session.search', query: q } : { type: 'session.list' });
};
$('btnDeleteMany').onclick = () => {
  const ids = [...document.querySelectorAll('#sessions input:checked')].map(b => b.value);
  if (!ids.length || !confirm(`删除所选的 ${ids.length} 个会话？`)) return;
  post({ type: 'session.deleteMany', sessionIds: ids });
  if (ids.includes(session.id)) newSession();
};
$('btnLogin').onclick = () => post({ type: 'auth.login' });
$('btnLogout').onclick = () => post({ type: 'auth.logout' });
document.querySelectorAll('.pay').forEach(b => { b.onclick = () => post({ type: 'auth.pay', amount: Number(b.dataset.amount), memberType: b.dataset.type }); });
$('btnSend').onclick = sendChat;
$('input').onkeydown = e => { if (e.key === 'Enter' && !e.shiftKey) { e.preventDefault(); sendChat(); } };
$('btnCancel').onclick = () => { if (chat) post({ type: 'chat.cancel', requestId: chat.requestId }); };
$('btnPick').onclick = () => post({ type: 'task.file.pick', purpose: 'task' });
$('btnPaste').onclick = () => post({ type: 'task.clipboard.attach' });
$('btnFileStart').onclick = () => {
  if (!attached.length) return toast('先选择或粘贴要识别的文件');
  post({ type: 'task.file.start', taskId: newId(), filePaths: attached, frameInterval: Number($('frameInterval').value) || 1 });
  attached = [];
  $('attached').textContent = '';
};
$('btnScreen').onclick = () => post({ type: 'task.screen.start', taskId: newId(), intervalMs: settings ? settings.screenIntervalMs : 1000, once: false });
$('btnGrab').onclick = () => post({ type: 'task.screen.start', taskId: newId(), once: true });
$('btnStop').onclick = () => { if (task) post({ type: 'task.stop', taskId: task.id }); };
$('btnRegionOk').onclick = () => {
  if (!task.region || task.region.w < 0.01 || task.region.h < 0.01) return toast('先在样帧上框出字幕区域');
  post(Object.assign({ type: 'task.video.region', taskId: task.id }, task.region));
  $('frameTools').hidden = true;
};
$('btnResample').onclick = () => post({ type: 'task.resample', taskId: task.id });
document.querySelectorAll('.export').forEach(b => { b.onclick = () => exportTask(b.dataset.format); });

// A file dropped on the page goes to the host with its path, which starts a file task there.
addEventListener('dragover', e => e.preventDefault());
addEventListener('drop', e => {
  e.preventDefault();
  if (e.dataTransfer.files.length) window.chrome.webview.postMessageWithAdditionalObjects({ type: 'file.drop' }, e.dataTransfer.files);
});

newSession();
post({ type: 'settings.get' });
post({ type: 'session.list' });
post({ type: 'app.ready' });
