// WhatsApp Web adapter. RelayDesk calls these functions with ExecuteScriptAsync; each returns
// plain JSON in the shapes of WebInbox, WebChat, WebMessage, ChatPoint, AutoReplyContact and
// AutoReplyConversation. Chat ids are read from message ids ("true_<chat>_<id>").
function chatList() { return document.querySelector('#pane-side'); }
function chatRows() { return Array.from(document.querySelectorAll('#pane-side [role="listitem"], #pane-side [role="row"]')); }
function composerElement() { return document.querySelector('#main footer [contenteditable="true"]'); }
function sendButtonElement() { return document.querySelector('#main footer button[aria-label="Send"], #main footer [data-icon="send"]'); }
function openPeer() { return false; }

function rowChat(row) {
  const titles = row.querySelectorAll('span[title]');
  const badge = row.querySelector('[aria-label*="unread"]');
  const time = row.querySelector('[data-time], ._ak8i');
  return chatEntry(row, row.getAttribute('data-id') || '', titles[0] ? titles[0].getAttribute('title') : '',
    titles[1] ? titles[1].getAttribute('title') : '', row.querySelector('img') ? row.querySelector('img').src : '',
    time ? time.textContent.trim() : '', badge ? parseInt(badge.textContent, 10) || 1 : 0, !!row.querySelector('[data-icon="info"]'));
}

function openConversation() {
  const main = document.querySelector('#main');
  if (!main) return null;
  const header = main.querySelector('header span[title], header span[dir="auto"]');
  const nodes = Array.from(main.querySelectorAll('[data-id]'));
  const messages = nodes.map(node => {
    const parts = node.getAttribute('data-id').split('_');
    const text = node.querySelector('.selectable-text');
    return { id: parts.slice(2).join('_'), token: node.getAttribute('data-id'), incoming: parts[0] === 'false',
      chatId: parts[1] || '', text: text ? (text.innerText || text.textContent) : '', node };
  }).filter(message => message.id);
  const chatId = messages.length ? messages[messages.length - 1].chatId : (main.getAttribute('data-chat-id') || '');
  return { chatId, title: header ? (header.getAttribute('title') || header.textContent).trim() : '', messages };
}

function linkRequired() { return !!document.querySelector('[data-ref] canvas, canvas[aria-label*="Scan"]'); }
