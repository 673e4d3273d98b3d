// Stand-in for the project-cache service that the editors' open projects live in (ProjectCache.SendChangesets).
// POST /projects/{id}/changesets {token, changesets:[{type,...}]} applies them to the project kept in memory and
// answers {"Result":0,"projectID","version"}; a project id below 1 or an unknown changeset type answers
// {"Result":34} or {"Result":9}. GET /projects/{id} answers the project. Port 9121 (argument 2 overrides).
const http = require('http');
const projects = {};
const project = id => projects[id] ??= { version: 0, images: {}, imageRefs: [], photos: {}, printPages: [], pageThumbs: {} };
const apply = {
  AddImage: (p, c) => { p.images[c.clientID] = c; },
  AddImageRef: (p, c) => { p.imageRefs.push({ clientID: c.clientID, sectionID: c.sectionID, nodeID: c.nodeID }); },
  UpdatePersonPhoto: (p, c) => { p.photos[c.portraitID] = c.imageID; },
  AddPrintPage: (p, c) => { p.printPages.push(c.clientID); },
  UpdatePageThumb: (p, c) => { p.pageThumbs[c.clientID] = c.url; },
};
http.createServer((req, res) => {
  let body = '';
  req.on('data', d => body += d).on('end', () => {
    const m = req.url.match(/^\/projects\/(-?\d+)(\/changesets)?$/);
    const send = o => { res.writeHead(m ? 200 : 404, { 'Content-Type': 'application/json' }); res.end(JSON.stringify(o)); };
    if (!m) return send({ Result: 9 });
    const id = Number(m[1]);
    if (id < 1) return send({ Result: 34 });
    if (req.method === 'GET') return send(project(id));
    let sets;
    try { sets = JSON.parse(body).changesets; } catch { sets = null; }
    if (!Array.isArray(sets) || sets.some(c => !apply[c && c.type])) return send({ Result: 9 });
    const p = project(id);
    sets.forEach(c => apply[c.type](p, c));
    p.version++;
    send({ Result: 0, projectID: id, version: p.version });
  });
}).listen(Number(process.argv[2] || 9121), '127.0.0.1');
