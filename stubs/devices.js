// STAND-IN for the hardware: a USB dongle, a gateway or a router on its own serial port, with
// the routers of its radio mesh held in memory. It is not the real firmware; it answers the
// frames of src/RFMessage.cs (Generate, FlashGenerate) in the layouts that RFMessage.Parse reads.
'use strict';
const fs = require('fs');
const path = require('path');

const CMD = {
  beacon: 0x0, statusPath: 0x1, status: 0x3, control: 0x4, routerSet: 0x5, routerGet: 0x6,
  dongleGet: 0x8, dongleSet: 0x9, gwGet: 0xA, gwSet: 0xB, pathScan: 0xC, macFind: 0xE,
};
const REPLY = { set: 1, udp: 5, beaconStart: 6, beaconEnd: 7 };
const FLASH = { positionRequire: 0xB3, positionAsk: 0xB4, data: 0xB5, dataAsk: 0xB6 };
const ALL_NODES = 0xffff;

function loadConfig(file) {
  return JSON.parse(fs.readFileSync(file || path.join(__dirname, 'devices.json'), 'utf8'));
}

// Reads a request frame: start, length, seq, group bit and count, destinations, four zero
// bytes, reply delay, command and reply nibbles, data, checksum.
function parseFrame(buf) {
  const start = buf[0] & 0xf0;
  if (start === 0xf0)
    return { start, flashCmd: buf[3], data: buf.subarray(4, buf.length - 1) };
  const count = buf[4] & 0x3f;
  const dests = [];
  for (let i = 0; i < count; i++) dests.push(buf.readUInt16BE(5 + 2 * i));
  const p = 5 + 2 * count + 5;
  return { start, group: (buf[4] >> 6) === 1, dests, cmd: buf[p] >> 4, reply: buf[p] & 0x0f,
           data: buf.subarray(p + 1, buf.length - 1) };
}

let seq = 0;
// A reply carries the answering device's node and group id where a request has four zeros.
function buildFrame(start, srcNode, srcGroup, cmd, reply, data) {
  const buf = Buffer.alloc(14 + data.length);
  buf[0] = start;
  buf.writeUInt16BE(buf.length - 4, 1);
  buf[3] = seq = (seq + 1) % 0x21;
  buf[4] = 1;
  buf.writeUInt16BE(0, 5);
  buf.writeUInt16BE(srcNode, 7);
  buf.writeUInt16BE(srcGroup, 9);
  buf[12] = (cmd << 4) | reply;
  Buffer.from(data).copy(buf, 13);
  let sum = 0;
  for (let i = 3; i < buf.length - 1; i++) sum += buf[i];
  buf[buf.length - 1] = sum & 0xff;
  return buf;
}

function buildFlash(cmd, data) {
  const buf = Buffer.alloc(5 + data.length);
  buf[0] = 0xf0;
  buf.writeUInt16BE(buf.length - 4, 1);
  buf[3] = cmd;
  Buffer.from(data).copy(buf, 4);
  let sum = 0;
  for (let i = 0; i < buf.length - 1; i++) sum += buf[i];
  buf[buf.length - 1] = sum & 0xff;
  return buf;
}

const text = (s, n) => { const b = Buffer.alloc(n); b.write(s || '', 'latin1'); return [...b]; };
const readText = (data, at, n) => data.toString('latin1', at, at + n).replace(/\0/g, '').trim();
const u16 = (v) => [(v >> 8) & 0xff, v & 0xff];
const u24 = (v) => [(v >> 16) & 0xff, (v >> 8) & 0xff, v & 0xff];
const ip = (s) => s.split('.').map(Number);
const ipText = (data, at) => [...data.subarray(at, at + 4)].join('.');
const mac = (s) => s.split(':').map((h) => parseInt(h, 16));
const macText = (data, at) => [...data.subarray(at, at + 6)]
  .map((b) => b.toString(16).toUpperCase().padStart(2, '0')).join(':');

class Device {
  constructor(mode, config) {
    this.mode = mode;
    this.self = config[mode];
    this.routers = mode === 'router' ? [this.self] : config.routers;
    this.routers.forEach((r) => Object.assign(r, { on: r.on || 0, blink: r.blink || 0, sound: r.sound || 0 }));
    this.flash = {};
  }

  dongleConfig() {
    const d = this.self;
    return [...text(d.name, 20), ...u16(d.groupId), d.channel, ...u16(d.panId), d.txPower & 0xff];
  }

  gatewayConfig() {
    const g = this.self;
    return [...text(g.name, 20), ...u16(g.groupId), ...ip(g.ipAddress), ...ip(g.subnetMask),
            ...ip(g.gatewayIp), ...mac(g.macAddress), ...u24(g.tcpPort),
            ...ip(g.masterIp), ...Array(8).fill(0), g.isMaster ? 1 : 0, g.channel, ...u16(g.panId),
            g.txPower & 0xff, ...text(g.companyId, 20)];
  }

  // Stores a GWUSB_Set_Configure payload: the 80-byte layout or the older 50-byte one.
  setGatewayConfig(data) {
    const g = this.self;
    const long = data.length >= 80;
    const at = long ? 20 : 10;
    g.name = readText(data, 0, at);
    g.groupId = data.readUInt16BE(at);
    g.ipAddress = ipText(data, at + 2);
    g.subnetMask = ipText(data, at + 6);
    g.gatewayIp = ipText(data, at + 10);
    g.macAddress = macText(data, at + 14);
    g.tcpPort = data.readUIntBE(at + 20, 3);
    if (!long) { g.isMaster = data[45] !== 0; return; }
    g.masterIp = ipText(data, 43);
    g.isMaster = data[55] !== 0;
    g.channel = data[56];
    g.panId = data.readUInt16BE(57);
    g.txPower = data.readInt8(59);
    g.companyId = readText(data, 60, 20);
  }

  routerConfig(r) {
    return [...u16(r.nodeId), ...u16(r.groupId), r.soundType, r.soundSource, r.lampLayerCount,
            ...text(r.name, 20), r.channel, ...u16(r.panId), r.txPower & 0xff, r.ttl];
  }

  // Stores a Router_Set_Configure payload: the 32-byte layout or the older 22-byte one.
  setRouterConfig(r, data) {
    const nameSize = data.length >= 32 ? 20 : 10;
    r.nodeId = data.readUInt16BE(0);
    r.groupId = data.readUInt16BE(2);
    r.soundType = data[4];
    r.soundSource = data[5];
    r.lampLayerCount = data[6];
    r.name = readText(data, 7, nameSize);
    r.channel = data[7 + nameSize];
    r.panId = data.readUInt16BE(8 + nameSize);
    r.txPower = data.readInt8(10 + nameSize);
    r.ttl = data[11 + nameSize];
  }

  state(r) {
    return [r.on, r.blink, r.sound];
  }

  path(r) {
    return [...this.state(r), r.soundType, r.soundSource, r.lampLayerCount, ...text(r.name, 20),
            ...r.version.split('.').map(Number), ...u16(this.self.nodeId || 0), r.priority,
            r.channel, ...u16(r.panId), r.txPower & 0xff, r.ttl];
  }

  // The routers a frame addresses: by group id when the group bit is set, else by node id;
  // node id 0xffff addresses every router. A router on its own port answers whatever the address.
  targets(f) {
    if (this.mode === 'router') return this.routers;
    return this.routers.filter((r) => f.dests.includes(f.group ? r.groupId : r.nodeId) ||
                                      (!f.group && f.dests.includes(ALL_NODES)));
  }

  // Handles one request frame and returns the reply frames, marked with the given reply nibble.
  handle(buf, reply) {
    const f = parseFrame(buf);
    if (f.flashCmd !== undefined) return this.handleFlash(f);
    const own = (cmd, data) => [buildFrame(f.start, this.self.nodeId || 0, this.self.groupId, cmd, reply, data)];
    const each = (cmd, dataOf, routers) => (routers || this.targets(f))
      .map((r) => buildFrame(f.start, r.nodeId, r.groupId, cmd, reply, dataOf(r)));
    switch (f.cmd) {
      case CMD.dongleGet:
        return this.mode === 'dongle' ? own(CMD.dongleGet, this.dongleConfig()) : [];
      case CMD.dongleSet:
        if (this.mode !== 'dongle') return [];
        Object.assign(this.self, { name: readText(f.data, 0, 20), groupId: f.data.readUInt16BE(20),
          channel: f.data[22], panId: f.data.readUInt16BE(23), txPower: f.data.readInt8(25) });
        return own(CMD.dongleSet, this.dongleConfig());
      case CMD.gwGet:
        return this.mode === 'gateway' ? own(CMD.gwGet, this.gatewayConfig()) : [];
      case CMD.gwSet:
        if (this.mode !== 'gateway') return [];
        this.setGatewayConfig(f.data);
        return own(CMD.gwSet, this.gatewayConfig());
      case CMD.macFind:
        if (this.mode !== 'gateway') return [];
        return own(CMD.macFind, [...ip(this.self.ipAddress), ...mac(this.self.macAddress), ...u24(this.self.tcpPort)]);
      case CMD.control:
        for (const r of this.targets(f)) {
          if (f.data[0] === 0xff && f.data[1] === 0xff) { r.sound = f.data[2]; continue; }
          r.on = f.data[0];
          r.blink = f.data[1];
          if (f.data.length > 3) r.priority = f.data[3];
        }
        return each(CMD.control, (r) => this.state(r));
      case CMD.status:
        return each(CMD.status, (r) => this.state(r));
      case CMD.statusPath:
        return each(CMD.statusPath, (r) => this.path(r));
      case CMD.pathScan:
        return each(CMD.pathScan, (r) => this.path(r));
      case CMD.beacon:
        if (f.reply === REPLY.beaconEnd) {
          this.targets(f).forEach((r) => { r.beaconStopped = true; });
          return [];
        }
        if (f.reply !== REPLY.beaconStart) return [];
        {
          const blackList = [];
          for (let i = 1; i + 1 < f.data.length; i += 2) blackList.push(f.data.readUInt16BE(i));
          return each(CMD.pathScan, (r) => this.path(r), this.targets(f)
            .filter((r) => !r.beaconStopped && !blackList.includes(r.nodeId)));
        }
      case CMD.routerGet:
        return each(CMD.routerGet, (r) => this.routerConfig(r));
      case CMD.routerSet: {
        const routers = this.targets(f);
        routers.forEach((r) => this.setRouterConfig(r, f.data));
        return each(CMD.routerSet, (r) => this.routerConfig(r), routers);
      }
      default:
        return [];
    }
  }

  // A router on its own port takes a sound upload: a flash position, then the data, which it
  // keeps; FlashDataAsk carries the number of bytes kept for that position so far.
  handleFlash(f) {
    if (this.mode !== 'router') return [];
    if (f.flashCmd === FLASH.positionRequire) {
      this.position = f.data[0];
      this.flash[this.position] = Buffer.alloc(0);
      return [buildFlash(FLASH.positionAsk, [this.position])];
    }
    if (f.flashCmd === FLASH.data && this.position !== undefined) {
      const kept = this.flash[this.position] = Buffer.concat([this.flash[this.position], f.data]);
      return [buildFlash(FLASH.dataAsk, [this.position, ...u24(kept.length)])];
    }
    return [];
  }
}

module.exports = { Device, loadConfig, parseFrame, macText, REPLY };
