// Stand-in for the layout converter at ConvertXMLLayoutsURL (Pilot): GET /?path=URL fetches the layouts XML at
// that URL and answers it as JSON (attributes as "@_name", repeated elements as arrays). A host that is not an
// address (the MDS bucket used as a host name) is read from the S3 stand-in at 127.0.0.1:4568/{host}/{path}.
const http = require('http');
const zlib = require('zlib');
const parser = require('fast-xml-parser');

http.createServer((req, res) => {
  const fail = (code, msg) => { res.writeHead(code, { 'Content-Type': 'text/plain' }); res.end(msg); };
  let url;
  try { url = new URL(new URL(req.url, 'http://x').searchParams.get('path')); } catch (e) { return fail(400, 'Bad path.'); }
  const target = /^(localhost|[\d.]+)$/.test(url.hostname) ? url.href : 'http://127.0.0.1:4568/' + url.hostname + url.pathname;
  http.get(target, (r) => {
    const chunks = [];
    r.on('data', (c) => chunks.push(c));
    r.on('end', () => {
      if (r.statusCode !== 200) return fail(502, 'The layouts could not be read: ' + r.statusCode);
      let body = Buffer.concat(chunks);
      if (r.headers['content-encoding'] === 'gzip' || (body[0] === 0x1f && body[1] === 0x8b)) body = zlib.gunzipSync(body);
      const xml = body.toString('utf8');
      if (parser.validate(xml) !== true) return fail(422, 'The layouts are not XML.');
      res.writeHead(200, { 'Content-Type': 'application/json' });
      res.end(JSON.stringify(parser.parse(xml, { ignoreAttributes: false, parseAttributeValue: true })));
    });
  }).on('error', (e) => fail(502, e.message));
}).listen(9101, '127.0.0.1');
