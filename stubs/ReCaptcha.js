// Stand-in for Google reCAPTCHA (www.google.com/recaptcha/api), on 127.0.0.1:9111, reached through the Pilot
// setting captchaVerifyURL. GET /recaptcha/api/token gives a response token, as the reCAPTCHA widget gives the
// browser once the user passes it. GET or POST /recaptcha/api/siteverify?secret=..&response=.. answers
// {"success": true} for the secret the Pilot file holds (captchaSecret) and a token it gave that was not verified
// before; otherwise {"success": false, "error-codes": [...]}, as reCAPTCHA does.
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

const pilot = fs.readFileSync(path.join(__dirname, '..', 'src', 'App_Data', 'Pilot.xml'), 'utf8');
const secret = (pilot.match(/key="captchaSecret" value="([^"]*)"/) || [])[1];
const issued = new Set();

http.createServer((req, res) => {
  let body = '';
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    const url = new URL(req.url, 'http://127.0.0.1');
    const params = new URLSearchParams(body);
    url.searchParams.forEach((value, name) => params.set(name, value));
    let answer;
    if (url.pathname === '/recaptcha/api/token') {
      const token = crypto.randomBytes(24).toString('hex');
      issued.add(token);
      answer = { token };
    } else if (url.pathname === '/recaptcha/api/siteverify') {
      const errors = [];
      if (params.get('secret') !== secret) errors.push(params.get('secret') ? 'invalid-input-secret' : 'missing-input-secret');
      if (!params.get('response')) errors.push('missing-input-response');
      else if (!issued.delete(params.get('response'))) errors.push('invalid-input-response');
      answer = errors.length ? { success: false, 'error-codes': errors } : { success: true, challenge_ts: new Date().toISOString(), hostname: '127.0.0.1' };
    } else {
      res.writeHead(404);
      return res.end();
    }
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(answer));
  });
}).listen(9111, '127.0.0.1');
