#!/usr/bin/env python3
"""Stands in for a Digi XBee radio in API mode (AP=1) on a serial line, and for the one remote node in its range,
an "Rx probe" (4 channels). NorvoRo's XBeeAPIDevice drives the radio through a serial port; here the port is one
end of a socat pty pair and this program opens the other end.

The local radio answers AT commands (0x08 -> 0x88: HV VR MY SH SL ID CH NI BD SM D1..., ND with the one node, AS
with its network, FR followed by a 0x8A modem status) and relays transmits: TX16 0x01 / TX64 0x00 get a 0x89 TX status, DigiMesh TX 0x10 a 0x8B;
remote AT 0x17 gets 0x97 from the node. The node answers what it is sent: ASCII probe commands (V C M B O G E,
optional channel digits) with the lower-case letter and the value as text; binary ones ([cmd][0xA5][channel])
the same way, except B, the payload, which comes in the probe's data layout (--layout a5 old, a6 new, v3).
A TX16 whose data starts 0x51 is a wrapped frame for a repeater: the node unwraps it. Set commands (an AT with a
parameter) change the value later reads return. Frames with a bad checksum are ignored, as a radio does.

    python3 xbee_radio.py /path/to/radio-pty [--layout a5|a6|v3]     (prints "ready" once the port is open)
"""
import os
import select
import struct
import sys
import time
import tty

LOCAL = {"MY": 0x0001, "HV": 0x180B, "VR": 0x10E6, "SH": 0x0013A200, "SL": 0x40A1B2C3, "ID": 0x3332, "CH": 0x0C,
         "BD": 3, "SM": 0, "NI": b"BASE"}
NODE = {"MY": 0x1234, "HV": 0x1844, "VR": 0x10EC, "SH": 0x0013A200, "SL": 0x40ABCDEF, "ID": 0x3332, "CH": 0x0C,
        "BD": 3, "SM": 1, "NI": b"PROBE1", "DB": 0x28}
SIZES = {"MY": 2, "HV": 2, "VR": 2, "ID": 2, "SH": 4, "SL": 4, "BD": 4}   # others: 1 byte; NI: text
PROBE_VERSION = "RxP 2.05"
CHANNELS = 4
BATTERY_VOLTS = 3.3
EPOCH2000 = 946684800
UUID = b"RXP0\x00\x00\x00\x00\x00"


def frame(data):
    return bytes([0x7E, len(data) >> 8, len(data) & 0xFF]) + data + bytes([0xFF - (sum(data) & 0xFF)])


def at_value(params, cmd):
    v = params.get(cmd)
    if v is None:
        return None
    if isinstance(v, bytes):
        return v
    return v.to_bytes(SIZES.get(cmd, 1), "big")


def at_set(params, cmd, arg):
    params[cmd] = bytes(arg) if cmd == "NI" else int.from_bytes(arg, "big")


def node_record(n):
    return struct.pack(">HII", n["MY"], n["SH"], n["SL"]) + bytes([n["DB"]]) + n["NI"] + b"\x00"


def pan_descriptor(n):
    # coordinator address (64-bit), PAN ID, address mode 3, channel, security use, ACL entry, security failure,
    # superframe spec, GTS permit, RSSI, 3-byte timestamp
    ts = int(time.time() * 1000) & 0xFFFFFF
    return struct.pack(">IIHBBBBBHBB", n["SH"], n["SL"], n["ID"], 3, n["CH"], 0, 0, 0, 0xCFFF, 0, n["DB"]) + \
        ts.to_bytes(3, "big")


def channel_value(ch):
    return 120.0 + 1.5 * ch


def probe_text(cmd, ch):
    """Value text for a probe command on a channel (None = all channels)."""
    chans = range(CHANNELS) if ch is None else [ch]
    if cmd == "V":
        return PROBE_VERSION
    if cmd == "C":
        return " ".join("%.2f" % channel_value(c) for c in chans)
    if cmd == "M":
        return " ".join("%.2f,%.2f,%.2f" % (channel_value(c) - 0.5, channel_value(c) + 0.5, channel_value(c))
                        for c in chans)
    if cmd == "B":
        return "%.2f " % BATTERY_VOLTS + " ".join("%.2f" % channel_value(c) for c in chans)
    if cmd == "O":
        return str(100 * (ch or 0) + 7)
    if cmd == "G":
        return "%.3f" % (1.0 + 0.01 * (ch or 0))
    if cmd == "E":
        return str(4096 + (ch or 0))
    if cmd == "XA":
        return "0-600"
    if cmd == "XG":
        return "%.1f" % (2.0 ** (ch or 0))
    return None


def pic_float(x):
    bits = struct.unpack(">I", struct.pack(">f", x))[0]
    mant = bits & 0x7FFFFF
    return bytes([(bits >> 23) & 0xFF, ((bits >> 31) << 7) | (mant >> 16), (mant >> 8) & 0xFF, mant & 0xFF])


class Radio:
    def __init__(self, fd, layout):
        self.fd = fd
        self.layout = layout
        self.seq = 0

    def send(self, data):
        os.write(self.fd, frame(data))

    def payload(self, ch):
        """The probe's data reply to B, in the layout its firmware uses."""
        now = time.time()
        chans = range(CHANNELS) if ch is None else [ch]
        values = [channel_value(c) for c in chans]
        self.seq += 1
        if self.layout == "v3":
            body = b"".join(struct.pack("<f", v) for v in values)
            head = UUID + struct.pack(">H", 24 + len(body)) + struct.pack("<II", int(now), int(now * 1000) % 1000)
            return head + bytes([1]) + struct.pack("<f", BATTERY_VOLTS) + body
        head = b"b" + bytes([0xA5 if self.layout == "a5" else 0xA6, 0xFF if ch is None else ch])
        head += struct.pack(">HII", NODE["MY"], NODE["SH"], NODE["SL"])
        head += struct.pack("<IHH", int(now) - EPOCH2000, int(now * 1000) % 1000, self.seq & 0xFFFF) + bytes([1])
        if self.layout == "a5":
            digits = 3
            return head + bytes([digits]) + b"".join(struct.pack(">i", round(v * 10 ** digits))
                                                     for v in [BATTERY_VOLTS] + values)
        return head + b"".join(pic_float(v) for v in [BATTERY_VOLTS] + values)

    def probe_reply(self, data):
        """What the node answers to data sent to it, or None."""
        if len(data) >= 2 and data[1] == 0xA5 or len(data) >= 3 and data[2] == 0xA5:
            n = 2 if data[1] != 0xA5 else 1
            cmd = data[:n].decode("ascii", "replace")
            ch = data[n + 1] if len(data) > n + 1 else None
            if cmd == "XI":
                return b"xi" + ("%08X" % struct.unpack("<I", data[4:8])[0]).encode() if len(data) >= 8 else None
            if cmd == "B":
                return self.payload(ch)
        else:
            cmd = data[:1].decode("ascii", "replace")
            digits = data[1:].decode("ascii", "replace")
            ch = int(digits) if digits.isdigit() else None
        text = probe_text(cmd, ch if ch is None or ch < CHANNELS else None)
        return None if text is None else cmd.lower().encode() + text.encode()

    def deliver16(self, dest, data):
        """Data reaching the 16-bit address dest over the air; the node answers with an RX16."""
        if data[:1] == b"\x51" and len(data) >= 5 and dest == NODE["MY"]:
            return self.deliver16((data[2] << 8) | data[3], data[5:])
        if dest not in (NODE["MY"], 0xFFFF):
            return False
        reply = self.probe_reply(data)
        if reply is not None:
            self.send(bytes([0x81]) + struct.pack(">H", NODE["MY"]) + bytes([NODE["DB"], 0]) + reply)
        return True

    def handle(self, f):
        api, fid = f[0], f[1] if len(f) > 1 else 0
        node64 = (NODE["SH"] << 32) | NODE["SL"]
        if api in (0x08, 0x09) and len(f) >= 4:
            cmd, arg = f[2:4].decode("ascii", "replace").upper(), f[4:]
            if cmd == "ND":
                self.send(bytes([0x88, fid]) + b"ND\x00" + node_record(NODE))
                self.send(bytes([0x88, fid]) + b"ND\x00")
            elif cmd == "AS":
                self.send(bytes([0x88, fid]) + b"AS\x00" + pan_descriptor(NODE))
                self.send(bytes([0x88, fid]) + b"AS\x00")
            elif cmd == "FR":                                  # software reset: the radio restarts
                self.send(bytes([0x88, fid]) + b"FR\x00")
                self.send(bytes([0x8A, 0x01]))                 # modem status: watchdog timer reset
            elif arg:
                at_set(LOCAL, cmd, arg)
                self.send(bytes([0x88, fid]) + cmd.encode() + b"\x00")
            else:
                value = at_value(LOCAL, cmd)
                self.send(bytes([0x88, fid]) + cmd.encode() + (b"\x02" if value is None else b"\x00" + value))
        elif api == 0x17 and len(f) >= 15:
            dest64, dest16 = struct.unpack(">QH", f[2:12])
            cmd, arg = f[13:15].decode("ascii", "replace").upper(), f[15:]
            head = bytes([0x97, fid]) + struct.pack(">QH", node64, NODE["MY"]) + cmd.encode()
            if dest16 != NODE["MY"] and not (dest16 == 0xFFFE and dest64 == node64):
                self.send(bytes([0x97, fid]) + f[2:12] + cmd.encode() + b"\x04")   # no answer over the air
            elif arg:
                at_set(NODE, cmd, arg)
                self.send(head + b"\x00")
            else:
                value = at_value(NODE, cmd)
                self.send(head + (b"\x02" if value is None else b"\x00" + value))
        elif api == 0x01 and len(f) >= 5:
            ok = self.deliver16((f[2] << 8) | f[3], f[5:])
            if fid:
                self.send(bytes([0x89, fid, 0 if ok else 1]))
        elif api == 0x00 and len(f) >= 11:
            dest = struct.unpack(">Q", f[2:10])[0]
            if fid:
                self.send(bytes([0x89, fid, 0 if dest == node64 else 1]))
            reply = self.probe_reply(f[11:]) if dest == node64 else None
            if reply is not None:
                self.send(bytes([0x80]) + struct.pack(">Q", node64) + bytes([NODE["DB"], 0]) + reply)
        elif api == 0x10 and len(f) >= 14:
            dest = struct.unpack(">Q", f[2:10])[0]
            if fid:
                self.send(bytes([0x8B, fid, 0xFF, 0xFE, 0, 0 if dest == node64 else 0x25, 0]))
            reply = self.probe_reply(f[14:]) if dest == node64 else None
            if reply is not None:
                self.send(bytes([0x90]) + struct.pack(">QH", node64, 0xFFFE) + bytes([1]) + reply)

    def run(self):
        buf = b""
        while True:
            select.select([self.fd], [], [])
            try:
                chunk = os.read(self.fd, 512)
            except OSError:
                return
            if not chunk:
                return
            buf += chunk
            while True:
                start = buf.find(b"\x7e")
                if start < 0:
                    buf = b""
                    break
                buf = buf[start:]
                if len(buf) < 3:
                    break
                n = (buf[1] << 8) | buf[2]
                if len(buf) < n + 4:
                    break
                data, cks, buf = buf[3:3 + n], buf[3 + n], buf[4 + n:]
                if (sum(data) + cks) & 0xFF == 0xFF and data:
                    self.handle(data)


def main():
    args = sys.argv[1:]
    if not args:
        sys.exit(__doc__)
    layout = args[args.index("--layout") + 1] if "--layout" in args else "a6"
    fd = os.open(args[0], os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    print("ready", flush=True)
    Radio(fd, layout).run()


if __name__ == "__main__":
    main()
