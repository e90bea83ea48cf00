// The customer portal in headless Chromium against a running host (tests/e2e/portal.sh starts one):
// the staff API makes a customer with an invoice and invites it to the portal; the notification queue
// mails the setup link and the sign-in code to an SMTP catcher here; the customer sets up the account, a wrong
// password is refused, signs in at /portal/login, sees the documents and downloads one.
// Usage: NODE_PATH=/tmp/node_modules node tests/e2e/portal.js http://127.0.0.1:5180
const fs = require('fs'), net = require('net'), os = require('os'), path = require('path');
const { chromium } = require('playwright-core');

const base = process.argv[2] || 'http://127.0.0.1:5080';
const email = `buyer${Date.now()}@portal.test`, password = 'Portal-Secret-2026!';
const shot = name => `/tmp/portal-${name}.png`;

// SMTP catcher: keeps the text of every message (quoted-printable or base64 bodies decoded).
const mails = [];
const smtp = net.createServer(socket => {
  let data = null, buffer = '';
  socket.write('220 catcher\r\n');
  socket.on('data', chunk => {
    buffer += chunk.toString('latin1');
    let end;
    while ((end = buffer.indexOf('\r\n')) >= 0) {
      const line = buffer.slice(0, end); buffer = buffer.slice(end + 2);
      if (data !== null) {
        if (line === '.') { mails.push(decode(data.join('\r\n'))); data = null; socket.write('250 queued\r\n'); }
        else data.push(line.startsWith('.') ? line.slice(1) : line);
      } else if (/^DATA/i.test(line)) { data = []; socket.write('354 end with .\r\n'); }
      else if (/^QUIT/i.test(line)) { socket.end('221 bye\r\n'); }
      else socket.write('250 ok\r\n');
    }
  });
});
function decode(raw) {
  const text = raw.replace(/=\r\n/g, '').replace(/=([0-9A-F]{2})/g, (_, h) => String.fromCharCode(parseInt(h, 16)));
  const parts = raw.split(/\r\n\r\n/);
  const b64 = /Content-Transfer-Encoding:\s*base64/i.test(raw)
    ? parts.slice(1).map(p => { try { return Buffer.from(p.replace(/\s+/g, ''), 'base64').toString('utf8'); } catch { return ''; } }).join('\n') : '';
  return text + '\n' + b64;
}
async function mail(pattern) {
  for (let i = 0; i < 120; i++) {
    const hit = mails.map(m => m.match(pattern)).filter(Boolean).pop();
    if (hit && !used.has(hit[1])) { used.add(hit[1]); return hit[1]; }
    await api('POST', '/api/admin/jobs/core.send-notifications/run');
    await new Promise(r => setTimeout(r, 500));
  }
  throw new Error(`no mail matching ${pattern}`);
}
const used = new Set();

let token = null;
async function api(method, url, body) {
  const response = await fetch(base + url, {
    method, headers: { 'content-type': 'application/json', ...(token ? { authorization: `Bearer ${token}` } : {}) },
    body: body === undefined ? undefined : JSON.stringify(body),
  });
  const text = await response.text();
  if (!response.ok) throw new Error(`${method} ${url}: ${response.status} ${text}`);
  return text ? JSON.parse(text) : null;
}

async function staffSetup(smtpPort) {
  token = (await api('POST', '/api/auth/login', { userName: 'admin', password: 'Admin-12345' })).accessToken;
  const names = n => ({ pl: n, en: n });
  await api('POST', '/api/admin/dictionaries/units', { code: 'pcs', names: names('pcs') });
  await api('POST', '/api/admin/dictionaries/vat-rates', { code: '23', rate: 23, names: names('23%') });
  await api('POST', '/api/admin/dictionaries/currencies', { code: 'PLN', isBase: true, names: names('złoty') });
  await api('POST', '/api/admin/dictionaries/payment-methods', { code: 'Transfer', kind: 'Transfer', names: names('Transfer') });
  const setup = await api('POST', '/api/sales/setup', { name: 'Test Sp. z o.o.', taxId: '5252248481', street: 'Prosta 1', postalCode: '00-001', city: 'Warszawa' });
  const me = await api('GET', '/api/auth/me');
  await api('PUT', `/api/sales/points-of-sale/of-user/${me.id}`, { pointIds: [setup.pointOfSaleId], defaultId: setup.pointOfSaleId });
  const category = (await api('POST', '/api/catalog/categories', { name: 'Goods' })).id;
  const product = (await api('POST', '/api/catalog/products', { code: 'PT1', name: 'Product PT1', netPrice: 100, vatCode: '23', categoryIds: [category] })).id;
  await api('POST', '/api/inventory/movements', { type: 'Receipt', targetWarehouseId: setup.warehouseId, lines: [{ productId: product, quantity: 5, unitPrice: 50 }] });
  const customer = (await api('POST', '/api/sales/customers', { name: 'Portal Buyer', taxId: '7740001454', email, street: 'Długa 2', postalCode: '80-001', city: 'Gdańsk' })).id;
  await api('POST', '/api/sales/documents', { type: 'Invoice', customerId: customer, pointOfSaleId: setup.pointOfSaleId, paymentMethod: 'Transfer',
    lines: [{ productId: product, quantity: 1, netPrice: 100, vatCode: '23' }] });
  // The messages' texts as the administrator writes them (the repository holds none), and the SMTP server
  // notifications go out by. With every plugin loaded the Mail plugin's "email" channel (priority 1) sends
  // them through the company mailbox marked for notifications (it takes over notify-email's settings
  // when none is marked); the mailbox is made here for the catcher, plain SMTP.
  for (const language of ['pl', 'en', 'uk', 'be']) {   // the portal sends its own language with the sign-in
    await api('PUT', `/api/admin/notifications/templates/sales.portal_login/${language}`, { subject: 'Your portal', body: 'Set up your account: {link}' });
    await api('PUT', `/api/admin/notifications/templates/sales.portal_code/${language}`, { subject: 'Your code', body: 'Your code: {code}' });
  }
  await api('POST', '/api/mail/accounts', { kind: 'Company', name: 'Notifications', email: 'erp@example.com',
    smtpHost: '127.0.0.1', smtpPort: smtpPort, smtpSecurity: 'None', forNotifications: true });
  await api('POST', `/api/sales/customers/${customer}/portal-accounts`, { email, language: 'en' });
}

async function type(page, selector, value) {
  await page.fill(selector, value);
  await page.dispatchEvent(selector, 'change');
}

(async () => {
  await new Promise(r => smtp.listen(0, '127.0.0.1', r));
  await staffSetup(smtp.address().port);
  const link = await mail(/(https?:\/\/\S+#token=[^\s"<]+)/);
  console.log('setup link mailed:', link.replace(/token=[^&]+/, 'token=…'));

  const context = await chromium.launchPersistentContext(fs.mkdtempSync(path.join(os.tmpdir(), 'pnx-chromium-')), {
    executablePath: '/usr/bin/chromium', headless: true, acceptDownloads: true,
    args: ['--no-sandbox', '--disable-gpu', '--disable-background-networking', '--disable-component-update', '--disable-sync'],
  });
  const page = context.pages()[0] || await context.newPage();
  const errors = [];
  page.on('pageerror', e => errors.push(e.message));
  try {
    // Setup from the mailed link: password, second factor by e-mail, the recovery codes.
    await page.goto(link);
    await page.waitForSelector('#password2', { timeout: 60000 });
    await type(page, '#password', password);
    await type(page, '#password2', password);
    await page.locator('input[name=method]').nth(1).check();
    await page.click('button[type=submit]');
    await page.waitForSelector('.portal-codes');
    await page.screenshot({ path: shot('setup'), fullPage: true });
    await page.check('.portal-check input[type=checkbox]');
    await page.click('.portal-actions button');
    await page.click('.portal-user button.portal-link-button');   // sign out

    // Sign-in: a wrong password is refused.
    await page.goto(base + '/portal/login');
    await page.waitForSelector('#email', { timeout: 60000 });
    await type(page, '#email', email);
    await type(page, '#password', 'Wrong-Password-1!');
    await page.check('.portal-check input[type=checkbox]');
    await page.click('button[type=submit]');
    const refused = await page.waitForSelector('.portal-error');
    console.log('wrong password:', (await refused.textContent()).trim());
    if (await page.$('#code')) throw new Error('a wrong password reached the code step');
    await page.screenshot({ path: shot('wrong-password'), fullPage: true });

    // The right password, the captcha tick, the mailed code.
    await type(page, '#password', password);
    await page.check('.portal-check input[type=checkbox]');
    await page.click('button[type=submit]');
    await page.waitForSelector('#code');
    await type(page, '#code', await mail(/Your code: (\d{6})/));
    await page.click('button[type=submit]');
    await page.waitForSelector('.portal-who');

    // The documents list and the PDF of the invoice.
    await page.click('a[href="documents"]');
    await page.waitForSelector('table.portal-table tbody tr');
    console.log('documents:', (await page.locator('table.portal-table tbody tr').allTextContents()).map(t => t.trim().replace(/\s+/g, ' ')));
    await page.screenshot({ path: shot('documents'), fullPage: true });
    const [download] = await Promise.all([page.waitForEvent('download'), page.click('table.portal-table button')]);
    const file = '/tmp/portal-document.pdf';
    await download.saveAs(file);
    const head = fs.readFileSync(file).subarray(0, 5).toString();
    console.log(`downloaded ${download.suggestedFilename()} (${fs.statSync(file).size} bytes, starts ${head})`);
    if (head !== '%PDF-') throw new Error('the download is no PDF');
    if (errors.length) throw new Error('page errors: ' + errors.join('; '));
    console.log('PORTAL E2E OK');
  } catch (e) {
    await page.screenshot({ path: shot('failure'), fullPage: true }).catch(() => {});
    console.error(e); process.exitCode = 1;
  } finally {
    await context.close();
    smtp.close();
  }
})();
