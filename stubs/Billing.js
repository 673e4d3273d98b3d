// Stand-in for the payment gateways behind VellevanOrder.ProcessPayment: Payflow Pro (card sales) and PayPal Express
// Checkout, both speaking name-value pairs. It answers unpaid: a card is declined (RESULT=12) and a PayPal payment is
// not completed (ACK=Failure), unless a test has approved that card number or order number with
// POST /approve?key=... (the program never calls it). Port 9131.
//   POST /payflow  TRXTYPE, TENDER, ACCT, EXPDATE, AMT, INVNUM -> RESULT, RESPMSG, PNREF
//   POST /paypal   METHOD=SetExpressCheckout (AMT, INVNUM) -> ACK=Success, TOKEN
//                  METHOD=DoExpressCheckoutPayment (TOKEN, PAYERID, AMT, INVNUM) -> ACK, TRANSACTIONID
//   GET  /paypal/checkout?token=...  the buyer's page
const http = require('http');
const approved = new Set();
let n = 0;
http.createServer((req, res) => {
  let body = '';
  req.on('data', d => body += d).on('end', () => {
    const url = new URL(req.url, 'http://127.0.0.1');
    const f = Object.fromEntries(new URLSearchParams(body));
    const nvp = o => { res.writeHead(200, { 'Content-Type': 'text/plain' }); res.end(new URLSearchParams(o).toString()); };
    const ref = () => 'V' + Date.now().toString(36).toUpperCase() + (++n);
    if (url.pathname === '/approve') { approved.add(url.searchParams.get('key')); return nvp({ OK: '1' }); }
    if (url.pathname === '/payflow') {
      return nvp(approved.has(f.ACCT) || approved.has(f.INVNUM)
        ? { RESULT: '0', RESPMSG: 'Approved', PNREF: ref() } : { RESULT: '12', RESPMSG: 'Declined', PNREF: ref() });
    }
    if (url.pathname === '/paypal' && f.METHOD === 'SetExpressCheckout') return nvp({ ACK: 'Success', TOKEN: 'EC-' + ref() });
    if (url.pathname === '/paypal' && f.METHOD === 'DoExpressCheckoutPayment') {
      return nvp(approved.has(f.INVNUM) ? { ACK: 'Success', TRANSACTIONID: ref() } : { ACK: 'Failure', L_SHORTMESSAGE0: 'Payment not approved' });
    }
    if (url.pathname === '/paypal/checkout') { res.writeHead(200, { 'Content-Type': 'text/html' }); return res.end('<html><body>PayPal checkout</body></html>'); }
    res.writeHead(404); res.end();
  });
}).listen(+(process.argv[2] || 9131), '127.0.0.1');
