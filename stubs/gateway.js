// STAND-IN for a LAN gateway (hardware): Socket.IO and the Parse-style HTTP functions on its own
// address and TCP port, and UDP on port 9050 for discovery and configuration. The frames and the
// routers of its mesh are handled by devices.js, as on the serial stand-in.
// Usage: node gateway.js IP [config.json]   (run it inside the gateway's network namespace)
// Each event it receives is written to standard output as one line.
'use strict';
const http = require('http');
const dgram = require('dgram');
const { Device, loadConfig, parseFrame, macText, REPLY } = require('./devices');

const UDP_PORT = 9050;
const UDP_REPLY_PORT = 32150;
const address = process.argv[2];
if (!address) {
  console.error('usage: node gateway.js IP [config.json]');
  process.exit(2);
}
const config = loadConfig(process.argv[3]);
config.gateway.ipAddress = address;
const device = new Device('gateway', config);
const gw = device.self;
const log = (event, value) => console.log(event + (value === undefined ? '' : ' ' + JSON.stringify(value)));
const hex = (buf) => buf.toString('hex').toUpperCase();

function configResult() {
  return { result: { IPAddress: gw.ipAddress, SubnetMask: gw.subnetMask, GatewayIp: gw.gatewayIp,
    MacAddress: gw.macAddress, TCPPort: gw.tcpPort, Name: gw.name, GroupId: gw.groupId, MasterIp: gw.masterIp } };
}

// SetConfig takes the JSON fields it is given and the MAC from the binary "Message" frame
// (name 0-9, group 10-11, IP 12-15, mask 16-19, gateway 20-23, MAC 24-29, ...).
function setConfig(body) {
  const fields = { IPAddress: 'ipAddress', SubnetMask: 'subnetMask', GatewayIp: 'gatewayIp', Name: 'name',
                   MasterIp: 'masterIp', GroupId: 'groupId', TCPPort: 'tcpPort' };
  for (const [key, name] of Object.entries(fields))
    if (body[key] !== undefined) gw[name] = typeof gw[name] === 'number' ? Number(body[key]) : body[key];
  if (body.Message) gw.macAddress = macText(parseFrame(Buffer.from(body.Message, 'hex')).data, 24);
}

const server = http.createServer((req, res) => {
  let body = '';
  req.on('data', (chunk) => { body += chunk; });
  req.on('end', () => {
    const fn = req.method === 'POST' && req.url.match(/^\/parse\/functions\/(GetConfig|SetConfig)$/);
    if (!fn) { res.writeHead(404); res.end(); return; }
    log(fn[1], body ? JSON.parse(body) : undefined);
    if (fn[1] === 'SetConfig') setConfig(JSON.parse(body));
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify(configResult()));
  });
});

const io = require('socket.io')(server);
io.on('connection', (socket) => {
  socket.on('error', (err) => log('error', String(err)));
  socket.on('join', (data) => log('join', data));
  socket.on('rf-down', (data) => {
    log('rf-down', data);
    for (const reply of device.handle(Buffer.from(data.Message, 'hex'), REPLY.set))
      socket.emit('rf-up', { Message: hex(reply) });
  });
  socket.on('set-master', (data) => { log('set-master', data); gw.masterIp = data.MasterIp; });
  socket.on('set-mobile', (data) => { log('set-mobile', data); gw.mobile = data; });
  socket.on('disconnect', () => log('disconnect'));
});

const udp = dgram.createSocket('udp4');
udp.on('message', (msg, from) => {
  log('udp', hex(msg));
  for (const reply of device.handle(msg, REPLY.udp))
    udp.send(reply, UDP_REPLY_PORT, from.address);
});

udp.bind(UDP_PORT, () => server.listen(gw.tcpPort, address, () => log('listening', { address, port: gw.tcpPort })));
