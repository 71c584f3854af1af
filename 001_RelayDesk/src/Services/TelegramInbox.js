// Telegram Web K adapter. RelayDesk calls these functions with ExecuteScriptAsync; each returns
// plain JSON in the shapes of WebInbox, WebChat, WebMessage, ChatPoint, AutoReplyContact and
// AutoReplyConversation. A chat id is "<peer id>@telegram", so users are direct contacts and
// groups (negative ids) are not.
function chatList() { return document.querySelector('.chatlist-container .scrollable, .chatlist-container'); }
function chatRows() { return Array.from(document.querySelectorAll('.chatlist-chat[data-peer-id]')); }
function composerElement() { return document.querySelector('.chat-input .input-message-input[contenteditable="true"]'); }
function sendButtonElement() { return document.querySelector('.chat-input .btn-send'); }
function peerChatId(peer) { return peer ? peer + '@telegram' : ''; }

function openPeer(chatId) {
  const peer = String(chatId || '').split('@')[0];
  if (!/^-?\d+$/.test(peer)) return false;
  location.hash = '#' + peer;
  return true;
}

function rowChat(row) {
  const title = row.querySelector('.peer-title');
  const preview = row.querySelector('.row-subtitle, .dialog-subtitle');
  const badge = row.querySelector('.dialog-subtitle-badge-unread, .badge-unread');
  const time = row.querySelector('.message-time');
  const avatar = row.querySelector('img.avatar-photo, .avatar img');
  return chatEntry(row, peerChatId(row.getAttribute('data-peer-id')), title ? title.textContent.trim() : '',
    preview ? preview.textContent.trim() : '', avatar ? avatar.src : '', time ? time.textContent.trim() : '',
    badge ? parseInt(badge.textContent, 10) || 1 : 0, row.getAttribute('data-peer-id') === '777000');
}

function openConversation() {
  const chat = document.querySelector('.chat.active, .chat');
  const info = document.querySelector('.chat-info [data-peer-id], .chat-info .peer-title[data-peer-id]');
  if (!chat || !info) return null;
  const title = document.querySelector('.chat-info .peer-title');
  const messages = Array.from(chat.querySelectorAll('.bubble[data-mid]')).map(node => {
    const text = node.querySelector('.message');
    return { id: node.getAttribute('data-mid'), token: node.getAttribute('data-mid'), incoming: node.classList.contains('is-in'),
      text: text ? (text.innerText || text.textContent) : '', node };
  });
  return { chatId: peerChatId(info.getAttribute('data-peer-id')), title: title ? title.textContent.trim() : '', messages };
}

function linkRequired() { return !!document.querySelector('.page-signQR, .auth-pages'); }
