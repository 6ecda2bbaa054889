#!/usr/bin/env python3
"""Stands in for the EXSS fan and heater controller that NorvoRo.EXSS.EXSSTCPIP talks to over TCP.

ASCII lines ending in CR LF. A query (ends in '?') gets exactly one reply line; a set command gets none.
Set commands (RTC, HOST, FAN, HTR, DELTAT, PORT, NM, IP, GWY, RS232, RST) change the device's state,
so later queries return what was set. Temperatures follow the fan and heater levels.

    python3 exss_device.py PORT        (listens on 127.0.0.1:PORT, prints "listening on 127.0.0.1:PORT")
"""
import datetime
import socket
import sys
import threading

SET_DATE = "%H:%M:%S:%m/%d/%Y"
GET_DATE = "%H:%M:%S %m/%d/%Y"
AMBIENT = 22.5


class Device:
    def __init__(self, port):
        self.lock = threading.Lock()
        self.port = port
        self.reset()

    def reset(self):
        self.clock_offset = datetime.timedelta(0)
        self.host, self.ip, self.mask, self.gateway = "EXSYSTEM", "127.0.0.1", "255.0.0.0", "127.0.0.1"
        self.rs232 = "9600N81"
        self.fan, self.heater = 0.0, 0.0
        self.deltat, self.fan_mode = 8.0, "AUTO"

    def temperatures(self):
        # inlet is the room; the heater warms the box, the fan carries the heat out
        exhaust = AMBIENT + self.heater * 0.2 * (1 - self.fan / 200.0)
        return AMBIENT, exhaust, (AMBIENT + exhaust) / 2 + 5

    def status(self):
        # bit 0 fan running, bit 1 heater on, bit 2 fan in AUTO, bit 3 delta-T exceeded
        inlet, exhaust, _ = self.temperatures()
        return ((self.fan > 0) | (self.heater > 0) << 1 | (self.fan_mode == "AUTO") << 2
                | (exhaust - inlet > self.deltat) << 3)

    def query(self, name):
        inlet, exhaust, card = self.temperatures()
        now = datetime.datetime.now() + self.clock_offset
        mac = "00:02:4F:%02X:%02X:%02X" % (127, 0, self.port % 256)
        answers = {
            "VER": "1.01", "SERNO": "EX%05d" % self.port, "MDL": "EXSS", "ID": self.host + "-" + str(self.port),
            "STATUS": str(self.status()), "RTC": now.strftime(GET_DATE), "IST": "1",
            "RS232": self.rs232, "HOST": self.host, "MAC": mac, "PORT": str(self.port),
            "NM": self.mask, "IP": self.ip, "GWY": self.gateway,
            "ITEMP": "%.1f" % inlet, "ETEMP": "%.1f" % exhaust, "STEMP": "%.1f" % card,
            "FAN": "%g" % self.fan, "HTR": "%g" % self.heater, "DELTAT": "%g" % self.deltat,
        }
        return answers.get(name, "ERR")

    def set(self, name, arg):
        if name == "RTC":
            self.clock_offset = datetime.datetime.strptime(arg, SET_DATE) - datetime.datetime.now()
        elif name == "HOST":
            self.host = arg
        elif name == "FAN":
            self.fan = float(arg)
        elif name == "HTR":
            self.heater = float(arg)
        elif name == "DELTAT":
            t, mode = arg.split(",")
            self.deltat, self.fan_mode = float(t), mode
            if mode != "AUTO":
                self.fan = {"OFF": 0.0, "MAX": 100.0}[mode] if mode in ("OFF", "MAX") else float(mode)
        elif name == "RS232":
            self.rs232 = arg
        elif name == "PORT":
            self.port = int(arg)
        elif name in ("NM", "IP", "GWY"):
            setattr(self, {"NM": "mask", "IP": "ip", "GWY": "gateway"}[name], arg)
        elif name == "RST":
            self.reset()

    def handle_line(self, line):
        """Returns the reply line for a query, None for a set command"""
        with self.lock:
            if line.endswith("?"):
                return self.query(line[:-1].upper())
            name, _, arg = line.partition(" ")
            try:
                self.set(name.upper(), arg.strip())
            except ValueError:
                pass
            return None


def serve(conn, device):
    buf = b""
    with conn:
        while True:
            data = conn.recv(1024)
            if not data:
                return
            buf += data
            while b"\n" in buf:
                raw, buf = buf.split(b"\n", 1)
                line = raw.decode("ascii", "replace").strip()
                reply = device.handle_line(line) if line else None
                if reply is not None:
                    conn.sendall((reply + "\r\n").encode("ascii"))


def main():
    port = int(sys.argv[1])
    device = Device(port)
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(4)
    print("listening on 127.0.0.1:%d" % port, flush=True)
    while True:
        conn, _ = server.accept()
        threading.Thread(target=serve, args=(conn, device), daemon=True).start()


if __name__ == "__main__":
    main()
