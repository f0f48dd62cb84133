// A stand-in for the Welberen server, which is another program and not in this
// repository.  It answers only what MelveRo.exe reads, in plain Node.
//
// Settings come from the environment, which the tray fills from the root's .env:
//   PORT        where it listens (8421 when unset)
//   LAN_ACCESS  true to answer on this machine's network addresses too
//   REMOTE_URL  the public address that /api/access reports ("" when unset)
//   ACCOUNTS    true when accounts are switched on (off, as on a new server)
'use strict';

const http = require('http');
const os = require('os');
const path = require('path');

const port = Number(process.env.PORT) || 8421;
const version = require(path.join(__dirname, '..', 'package.json')).version;
const lanEnabled = process.env.LAN_ACCESS === 'true';

// This machine's own IPv4 addresses, loopback left out.
const lanAddresses = [];
for (const list of Object.values(os.networkInterfaces())) {
  for (const address of list) {
    if (address.family === 'IPv4' && !address.internal) {
      lanAddresses.push(address.address);
    }
  }
}

function answer(request, response) {
  const send = (status, type, body) => {
    response.writeHead(status, { 'Content-Type': type });
    response.end(body);
  };
  const json = (value) => send(200, 'application/json', JSON.stringify(value));
  const route = request.method === 'GET' ? request.url.split('?')[0] : '';
  switch (route) {
    case '/api/health':
      return json({ status: 'ok', version });
    case '/api/access':
      return json({
        lanEnabled,
        lanUrls: lanEnabled ? lanAddresses.map((address) => 'http://' + address + ':' + port + '/') : [],
        remoteUrl: process.env.REMOTE_URL || '',
      });
    case '/api/account/me':
      return json({ accountsEnabled: process.env.ACCOUNTS === 'true' });
    case '/':
      return send(200, 'text/html', '<!doctype html><title>Welberen</title><h1>Welberen (stand-in)</h1>\n');
    default:
      return send(404, 'text/plain', 'not found\n');
  }
}

for (const host of ['127.0.0.1'].concat(lanEnabled ? lanAddresses : [])) {
  http.createServer(answer).listen(port, host);
}
