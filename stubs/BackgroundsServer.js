// Stand-in for the backgrounds server (prodBackgroundsDB in the Pilot file), 127.0.0.1:9102.
// POST /PrivateServices/AddToTheme.aspx?theme=NAME&backgroundIDs=ID,ID records the theme's background group and
// answers ServiceResult XML (0; 8 when the theme or the ids are missing). GET /PrivateServices/ThemeGroups?theme=NAME
// answers the groups recorded for a theme as JSON.
const http = require('http');
const groups = {};

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://x');
  const theme = url.searchParams.get('theme');
  if (url.pathname === '/PrivateServices/AddToTheme.aspx' && req.method === 'POST') {
    const ids = (url.searchParams.get('backgroundIDs') || '').split(',').filter((id) => id);
    const ok = theme && ids.length > 0;
    if (ok) (groups[theme] = groups[theme] || []).push(ids);
    res.writeHead(200, { 'Content-Type': 'text/xml' });
    return res.end(`<ServiceResult><Result>${ok ? 0 : 8}</Result></ServiceResult>`);
  }
  if (url.pathname === '/PrivateServices/ThemeGroups') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    return res.end(JSON.stringify(groups[theme] || []));
  }
  res.writeHead(404);
  res.end();
}).listen(9102, '127.0.0.1');
