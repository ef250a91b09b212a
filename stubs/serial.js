// STAND-IN for the hardware on a serial port: a USB dongle, a gateway on a serial port, or a
// router on its own serial port. Run it behind a pseudo-terminal, e.g.
//   socat pty,raw,echo=0,link=/tmp/prila-dongle EXEC:"node stubs/serial.js dongle"
// Usage: node serial.js dongle|gateway|router [config.json]
// It reads one frame per line as hex on stdin and writes each answer as an uppercase hex line.
'use strict';
const readline = require('readline');
const { Device, loadConfig, REPLY } = require('./devices');

const mode = process.argv[2];
if (!['dongle', 'gateway', 'router'].includes(mode)) {
  console.error('usage: node serial.js dongle|gateway|router [config.json]');
  process.exit(2);
}
const device = new Device(mode, loadConfig(process.argv[3]));

readline.createInterface({ input: process.stdin }).on('line', (line) => {
  const hex = line.trim();
  if (!/^([0-9A-Fa-f]{2})+$/.test(hex)) return;
  console.error('rx ' + hex);
  process.stdout.write(device.handle(Buffer.from(hex, 'hex'), REPLY.set)
    .map((reply) => reply.toString('hex').toUpperCase() + '\n').join(''));
});
