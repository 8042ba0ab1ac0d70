// Stand-in for the local quote service: answers /api/health as the launcher expects and serves the page.
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';

const portArg = process.argv.find((a) => a.startsWith('--port='));
const port = Number(portArg ? portArg.slice(7) : process.env.PORT);
// The launcher passes its BaseDirectory, which ends with a separator, and compares without it.
const appRoot = path.resolve(process.env.QUATALIA_APP_ROOT || '.').replace(/[\\/]+$/, '');
const buildId = JSON.parse(fs.readFileSync(path.join(appRoot, 'build-info.json'), 'utf8')).buildId;

http.createServer((req, res) => {
  // Logs each request to its output, as the service does.
  console.log(req.method, req.url);
  if (req.url === '/api/health') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ service: 'jaltetro', buildId, appRoot }));
    return;
  }
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  res.end(fs.readFileSync(path.join(appRoot, 'public', 'index.html')));
}).listen(port, '127.0.0.1');
