// Page functions shared by both adapters, then the auto-reply composer. The platform script that
// follows defines chatList, chatRows, rowChat, openConversation, composerElement,
// sendButtonElement, openPeer and linkRequired; every script is joined into one before it runs.
const relayRowTokens = new WeakMap();
let relayNextToken = 1;
const relayDrafts = new Map();

function chatEntry(row, stableId, title, preview, avatarSource, timeLabel, unread, isServiceNotice) {
  if (!relayRowTokens.has(row)) relayRowTokens.set(row, relayNextToken++);
  const list = chatList();
  const offset = list ? Math.round(row.getBoundingClientRect().top - list.getBoundingClientRect().top + list.scrollTop) : 0;
  return { key: stableId || 'row:' + title + ':' + avatarSource, stableId, rowToken: relayRowTokens.get(row), title, preview,
    avatarSource, timeLabel, timestamp: labelTime(timeLabel), unread, offset, isServiceNotice };
}

// "14:05" is read as today at that time; other labels (dates, weekdays) give 0.
function labelTime(label) {
  const match = /^(\d{1,2}):(\d{2})/.exec(label || '');
  if (!match) return 0;
  const time = new Date();
  time.setHours(+match[1], +match[2], 0, 0);
  return time.getTime();
}

function snapshot() {
  const empty = { chats: [], top: 0, viewport: 0, bottom: 0, accountAvatarSource: null };
  if (linkRequired()) return Object.assign({ state: 'link' }, empty);
  const list = chatList();
  if (!list) return Object.assign({ state: 'loading' }, empty);
  const avatar = document.querySelector('header img, .sidebar-header img');
  return { state: 'connected', chats: chatRows().map(rowChat).filter(chat => chat.title), top: list.scrollTop,
    viewport: list.clientHeight, bottom: list.scrollHeight, accountAvatarSource: avatar ? avatar.src : null };
}

function readMessages() {
  const conversation = openConversation();
  return conversation ? conversation.messages.filter(message => message.text).map(message => ({ token: message.token, text: message.text })) : [];
}

function showTranslations(language, translations) {
  const conversation = openConversation();
  if (!conversation) return false;
  for (const item of translations) {
    const message = conversation.messages.find(value => value.token === item.token && value.text === item.text);
    if (!message) continue;
    let note = message.node.querySelector('.relaydesk-translation');
    if (!note) { note = document.createElement('div'); note.className = 'relaydesk-translation'; message.node.appendChild(note); }
    note.lang = language;
    note.textContent = item.translation;
  }
  return true;
}

function clearTranslations() {
  document.querySelectorAll('.relaydesk-translation').forEach(node => node.remove());
  return true;
}

function findRow(reference, unreadOnly) {
  return chatRows().find(row => {
    const chat = rowChat(row);
    if (unreadOnly && chat.unread === 0) return false;
    if (reference.stableId) return chat.stableId === reference.stableId;
    if (chat.rowToken === reference.rowToken) return true;
    return chat.title === reference.title && (!reference.ambiguous || chat.avatarSource === reference.avatarSource);
  });
}

// The centre of a visible row, in CSS pixels of the view; null when the row is not on screen.
function rowPoint(row) {
  if (!row) return null;
  const box = row.getBoundingClientRect();
  const list = chatList().getBoundingClientRect();
  if (box.height === 0 || box.bottom <= list.top || box.top >= list.bottom) return null;
  return { x: box.left + box.width / 2, y: Math.max(box.top, list.top) + Math.min(box.height, list.bottom - box.top) / 2 };
}

function locateChat(reference) { return rowPoint(findRow(reference, false)); }
function locateUnreadChat(reference) { return rowPoint(findRow(reference, true)); }

function isChatOpen(reference) {
  const conversation = openConversation();
  return !!conversation && conversation.title === reference.title
    && (!reference.stableId || !conversation.chatId || conversation.chatId === reference.stableId);
}

function scroll(offset) {
  const list = chatList();
  if (!list) return false;
  list.scrollTop = offset;
  return true;
}

function openById(reference) { return openPeer(reference.stableId); }

function autoReplyContact() {
  const conversation = openConversation();
  return conversation && conversation.chatId ? { chatId: conversation.chatId, title: conversation.title } : null;
}

function autoReplyConversation() {
  const conversation = openConversation();
  return conversation && conversation.chatId ? { chatId: conversation.chatId, title: conversation.title,
    messages: conversation.messages.map(message => ({ id: message.id, incoming: message.incoming, text: message.text })) } : null;
}

function composerText(composer) { return (composer.innerText || composer.textContent || '').trim(); }

// Writes the reply into the composer of the open chat, only when that chat is chatId and the
// composer is empty, so nothing the user typed is replaced.
function autoReplyDraft(chatId, text, token) {
  const conversation = openConversation();
  const composer = composerElement();
  if (!conversation || conversation.chatId !== chatId || !composer || composerText(composer)) return false;
  composer.focus();
  if (!document.execCommand('insertText', false, text)) composer.textContent = text;
  composer.dispatchEvent(new InputEvent('input', { bubbles: true, data: text }));
  relayDrafts.set(token, { chatId, text: text.trim() });
  return true;
}

function autoReplySendPoint(token) {
  const draft = relayDrafts.get(token);
  const composer = composerElement();
  if (!draft || !composer || composerText(composer) !== draft.text) return { state: 'gone', point: null };
  const button = sendButtonElement();
  const box = button ? button.getBoundingClientRect() : null;
  return box && box.width > 0 ? { state: 'ready', point: { x: box.left + box.width / 2, y: box.top + box.height / 2 } }
    : { state: 'waiting', point: null };
}

// "pending" while the draft still stands in the composer, "sent" once it left, "failed" when the
// draft is unknown or another chat is open.
function autoReplyStatus(token) {
  const draft = relayDrafts.get(token);
  const conversation = openConversation();
  if (!draft || !conversation || conversation.chatId !== draft.chatId) return 'failed';
  const composer = composerElement();
  if (composer && composerText(composer) === draft.text) return 'pending';
  relayDrafts.delete(token);
  return 'sent';
}
