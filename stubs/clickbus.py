#!/usr/bin/env python3
"""Stand-in for a bus of Click field devices, which can't be had here.

It answers the driver's wire format (see ClickDriver.Driver) for the devices named in a JSON
file, a list of objects with "id", "subnet", "module", "description", "firmware" (a version
such as "3.12.4.7.2.1") and "settings" (names and values):
  - on a serial line: a pseudo-terminal whose other end is linked as <port> (such as COM3) in
    $CLICK_SERIAL_DIR, where the serial stand-in finds it (--serial COM3);
  - on a TCP port of 127.0.0.1, for the program's IP mode (--tcp 5050).
Values set and firmware uploaded are kept while it runs. It prints "ready" once it answers.
"""
import argparse
import json
import os
import select
import signal
import socket
import sys
import tty


class Device:
    def __init__(self, spec):
        self.id = int(spec["id"])
        self.subnet = int(spec["subnet"])
        self.module = int(spec["module"])
        self.description = spec.get("description", "")
        self.firmware = spec["firmware"]
        self.settings = {str(k): str(v) for k, v in spec.get("settings", {}).items()}
        self.upload = bytearray()

    def address(self):
        return "%d:%d" % (self.subnet, self.id)

    def value(self, name):
        if name == "Firmware":
            # "DSP: fw_<version> FPGA: <second part of the version, in four digits>"
            return "DSP: fw_%s FPGA: %04d" % (self.firmware, int(self.firmware.split(".")[1]))
        return self.settings.get(name)

    def answer(self, command, argument):
        if command == "P":
            return "P 1"
        if command == "I":
            return "I"
        if command == "G":
            value = self.value(argument)
            return "E unknown value" if value is None else "G %s=%s" % (argument, value)
        if command == "S":
            name, _, value = argument.partition("=")
            if name not in self.settings:
                return "E unknown setting"
            self.settings[name] = value
            return "S %s=%s" % (name, value)
        if command == "L":
            return "L " + ",".join(self.settings)
        if command == "W":
            offset, _, data = argument.partition(" ")
            offset, data = int(offset), bytes.fromhex(data)
            if offset == 0:
                self.upload = bytearray()
            if offset != len(self.upload):
                return "E packet out of order"
            self.upload += data
            return "W %d" % offset
        if command == "U":
            version, _, length = argument.partition(" ")
            if int(length) != len(self.upload):
                return "E upload incomplete"
            self.firmware = version
            return "U " + version
        return "E unknown command"


def replies(devices, line):
    """The reply lines to one request line "subnet:id command[ argument]"."""
    address, _, rest = line.partition(" ")
    command, _, argument = rest.partition(" ")
    if address == "*:*":
        if command == "F":
            return ["%s F %d %s" % (d.address(), d.module, d.description) for d in devices]
        return []
    return ["%s %s" % (d.address(), d.answer(command, argument)) for d in devices if d.address() == address]


def serve(devices, lines):
    """Answers each complete line in the buffer; returns the rest and the reply bytes."""
    out = b""
    while b"\r" in lines:
        line, lines = lines.split(b"\r", 1)
        try:
            for reply in replies(devices, line.decode("ascii", "replace").strip()):
                out += reply.encode("ascii") + b"\r"
        except (ValueError, IndexError):
            pass
    return lines, out


def main():
    parser = argparse.ArgumentParser(description="Stand-in for a bus of Click devices.")
    parser.add_argument("devices", help="JSON file naming the devices")
    parser.add_argument("--serial", help="COM port name to link to the bus's pseudo-terminal")
    parser.add_argument("--tcp", type=int, help="TCP port on 127.0.0.1 to answer on")
    args = parser.parse_args()
    with open(args.devices) as f:
        devices = [Device(spec) for spec in json.load(f)]

    link = None
    master = None
    if args.serial:
        folder = os.environ.get("CLICK_SERIAL_DIR") or os.path.expanduser("~/.click/serial")
        os.makedirs(folder, exist_ok=True)
        master, slave = os.openpty()
        tty.setraw(slave)
        link = os.path.join(folder, args.serial.upper().rstrip(":"))
        if os.path.lexists(link):
            os.remove(link)
        os.symlink(os.ttyname(slave), link)
    server = None
    if args.tcp:
        server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        server.bind(("127.0.0.1", args.tcp))
        server.listen(5)

    def stop(*_):
        if link and os.path.islink(link):
            os.remove(link)
        sys.exit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("ready", flush=True)

    buffers = {}
    if master is not None:
        buffers[master] = b""
    clients = {}
    while True:
        readable, _, _ = select.select(list(buffers) + list(clients) + ([server] if server else []), [], [])
        for source in readable:
            if source is server:
                client, _ = server.accept()
                clients[client] = b""
            elif source in clients:
                data = source.recv(4096)
                if not data:
                    del clients[source]
                    source.close()
                    continue
                clients[source], out = serve(devices, clients[source] + data)
                source.sendall(out)
            else:
                data = os.read(source, 4096)
                buffers[source], out = serve(devices, buffers[source] + data)
                if out:
                    os.write(source, out)


if __name__ == "__main__":
    main()
