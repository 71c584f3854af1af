// Runs the WhatsApp page adapter against stubs/web-client.html in jsdom and checks the shapes
// RelayDesk reads. Needs jsdom: npm install --prefix /tmp/jsdom jsdom, then
// NODE_PATH=/tmp/jsdom/node_modules node stubs/check-adapters.js
const assert = require('assert');
const fs = require('fs');
const path = require('path');
const { JSDOM } = require('jsdom');

const services = path.join(__dirname, '..', '001_RelayDesk', 'src', 'Services');
const adapter = ['AutoReplyComposer.js', 'WhatsAppInbox.js', 'InlineReply.js', 'NotificationRoutes.js']
  .map(file => fs.readFileSync(path.join(services, file), 'utf8')).join('\n');
const dom = new JSDOM(fs.readFileSync(path.join(__dirname, 'web-client.html'), 'utf8'), { runScripts: 'outside-only' });
// jsdom has no editing commands or scrolling; returning false takes the adapters' plain-text fallback.
dom.window.Element.prototype.scrollIntoView = () => {};
dom.window.document.execCommand = () => false;
dom.window.eval(adapter);
const page = code => JSON.parse(JSON.stringify(dom.window.eval(code)));

const inbox = page('snapshot()');
assert.strictEqual(inbox.state, 'connected');
assert.deepStrictEqual(inbox.chats.map(chat => [chat.title, chat.stableId, chat.unread]), [['Ana', '15551234@c.us', 2], ['Team', '', 0]]);
assert.strictEqual(inbox.accountAvatarSource, 'https://pps.whatsapp.net/account.jpg');

const conversation = page('autoReplyConversation()');
assert.strictEqual(conversation.chatId, '15551234@c.us');
assert.deepStrictEqual(conversation.messages.map(message => [message.id, message.incoming]), [['A1', true], ['B2', false], ['A3', true]]);
assert.deepStrictEqual(page('readMessages()')[0], { token: 'false_15551234@c.us_A1', text: 'Hello there' });
assert.strictEqual(page('isChatOpen({ title: "Ana", stableId: "15551234@c.us" })'), true);

assert.strictEqual(page('autoReplyDraft("15551234@c.us", "We are closed today.", "t1")'), true);
assert.strictEqual(page('autoReplyStatus("t1")'), 'pending');
dom.window.document.querySelector('footer [contenteditable]').textContent = '';
assert.strictEqual(page('autoReplyStatus("t1")'), 'sent');
assert.strictEqual(page('autoReplyDraft("99@c.us", "x", "t2")'), false);

assert.strictEqual(page('revealNotificationMessage({ title: "Ana", preview: "Is the order ready?", route: { chatId: "15551234@c.us" } })'), 'message');
assert.strictEqual(page('revealNotificationMessage({ title: "Ben", preview: "Hi" })'), null);
assert.deepStrictEqual(page('takeNotificationRoute({ title: "Ana", body: "", tag: "" })'), { chatId: '15551234@c.us', messageId: null });
console.log('adapters ok');
