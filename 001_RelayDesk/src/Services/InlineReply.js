// Composer side of InlineReplyBridge. Opt-in: the panel stays off until the user picks the
// language drafts are written in. Drafts then go to RelayDesk, which answers with suggestions in
// the chat's language; a chosen suggestion replaces the draft. "reset" clears the panel and a
// "preference" answer says whether the chat's reply language was saved.
(() => {
  const feature = 'ember-reply';
  if (!window.chrome || !chrome.webview) return;
  let panel = null, pending = null, timer = 0;
  const newId = () => crypto.randomUUID();
  const post = message => chrome.webview.postMessage(Object.assign({ feature }, message));
  const target = () => localStorage.getItem('relaydesk-draft-language') || '';

  function ensurePanel() {
    if (panel && document.body.contains(panel)) return panel;
    panel = document.createElement('div');
    panel.className = 'relaydesk-reply';
    panel.style.cssText = 'position:fixed;bottom:72px;right:24px;z-index:9999;background:#fff;border:1px solid #ccc;padding:6px;border-radius:6px;font:13px sans-serif;max-width:360px';
    panel.innerHTML = '<label>I write in <input class="relaydesk-draft" size="4"></label> ' +
      '<label>Reply in <input class="relaydesk-chat" size="4"></label> <button class="relaydesk-save">Save</button>' +
      '<div class="relaydesk-suggestions"></div><div class="relaydesk-status"></div>';
    panel.querySelector('.relaydesk-draft').value = target();
    panel.querySelector('.relaydesk-draft').addEventListener('change', event => localStorage.setItem('relaydesk-draft-language', event.target.value.trim()));
    panel.querySelector('.relaydesk-save').addEventListener('click', () => {
      const conversation = openConversation();
      if (conversation && conversation.chatId)
        post({ id: newId(), action: 'preference', target: panel.querySelector('.relaydesk-chat').value.trim(), draft: '', recent: [], chatId: conversation.chatId });
    });
    document.body.appendChild(panel);
    return panel;
  }

  function clear() {
    pending = null;
    if (panel) panel.querySelector('.relaydesk-suggestions').textContent = '';
  }

  document.addEventListener('input', event => {
    const composer = composerElement();
    if (!composer || !composer.contains(event.target)) return;
    ensurePanel();
    clearTimeout(timer);
    timer = setTimeout(() => {
      const conversation = openConversation();
      const draft = composerText(composer);
      if (!draft || !target() || !conversation) { clear(); return; }
      pending = newId();
      const recent = conversation.messages.filter(message => message.incoming).slice(-5).map(message => message.text);
      post({ id: pending, action: 'translate', target: target(), draft, recent, chatId: conversation.chatId });
    }, 600);
  }, true);

  chrome.webview.addEventListener('message', event => {
    const data = event.data || {};
    if (data.feature !== feature) return;
    if (data.action === 'reset') { clear(); return; }
    if (data.action === 'preference') { ensurePanel().querySelector('.relaydesk-status').textContent = data.saved ? 'Saved' : 'Not saved'; return; }
    if (data.id !== pending) return;
    const list = ensurePanel().querySelector('.relaydesk-suggestions');
    list.textContent = '';
    for (const suggestion of data.suggestions || []) {
      const button = document.createElement('button');
      button.textContent = suggestion;
      button.addEventListener('click', () => {
        const composer = composerElement();
        if (!composer) return;
        composer.focus();
        document.execCommand('selectAll', false);
        document.execCommand('insertText', false, suggestion);
        clear();
      });
      list.appendChild(button);
    }
  });
})();
