// Notification routes: which chat and message a page notification belongs to, and how to show it.
const relayWorkerRoutes = new Map();
if (navigator.serviceWorker) {
  // A worker that posts {tag, chatId, messageId} lets the route arrive after the notification.
  navigator.serviceWorker.addEventListener('message', event => {
    const data = event.data || {};
    if (typeof data.tag === 'string' && (data.chatId || data.messageId))
      relayWorkerRoutes.set(data.tag, { chatId: data.chatId || null, messageId: data.messageId || null });
  });
}

function takeNotificationRoute(request) {
  const rows = chatRows().map(rowChat).filter(chat => chat.title === request.title && chat.stableId);
  return { chatId: rows.length === 1 ? rows[0].stableId : null, messageId: null };
}

function readWorkerNotificationRoute(request) {
  return new Promise(resolve => {
    let waited = 0;
    const check = () => {
      const route = relayWorkerRoutes.get(request.tag);
      if (route || waited >= 1000) { relayWorkerRoutes.delete(request.tag); resolve(route || null); return; }
      waited += 100;
      setTimeout(check, 100);
    };
    check();
  });
}

// "message" when the message is shown, "chat" when only its conversation is open, else null.
function revealNotificationMessage(request) {
  const conversation = openConversation();
  const route = request.route || {};
  const chat = request.chat || {};
  const chatId = route.chatId || chat.stableId;
  if (!conversation || (chatId ? conversation.chatId !== chatId : conversation.title !== (chat.title || request.title))) return null;
  const preview = (request.preview || '').trim();
  const message = conversation.messages.slice().reverse().find(value => route.messageId ? value.id === route.messageId
    : value.incoming && preview && (value.text.trim() === preview || preview.endsWith(value.text.trim())));
  if (!message) return 'chat';
  message.node.scrollIntoView({ block: 'center' });
  return 'message';
}

function openNotificationRoute(route) { return !!route && !!route.chatId && openPeer(route.chatId); }
function openNotificationChat(chatId) { return openPeer(chatId); }
