#!/usr/bin/env python3
"""Stand-in for the oven's XML-RPC server; the climate chamber isn't on these machines.

A simulated oven on 127.0.0.1: while it is on it moves towards its set point, while it is off
back towards the room temperature, RATE degrees a second.
Usage: python3 stubs/oven_server.py <port> [degrees per second, default 10]
"""
import socketserver
import sys
import threading
import time
from xmlrpc.server import SimpleXMLRPCServer

ROOM = 25.0


class Oven:
    def __init__(self, rate):
        self.rate = rate
        self.active = False
        self.set_point = ROOM
        self.temp = ROOM
        self.time = time.monotonic()
        self.lock = threading.Lock()

    def _move(self):
        now = time.monotonic()
        step = self.rate * (now - self.time)
        self.time = now
        target = self.set_point if self.active else ROOM
        if abs(target - self.temp) <= step:
            self.temp = target
        else:
            self.temp += step if target > self.temp else -step

    def setActive(self, active):
        with self.lock:
            self._move()
            self.active = bool(active)
        return True

    def setTemperature(self, temp, wait):
        """With wait: returns once the oven reads temp, False when it is off and can't get there."""
        with self.lock:
            self._move()
            self.set_point = float(temp)
        while wait and abs(self.temperature() - float(temp)) > 0.01:
            if not self.active:
                return False
            time.sleep(0.05)
        return True

    def temperature(self):
        with self.lock:
            self._move()
            return round(self.temp, 3)


class Server(socketserver.ThreadingMixIn, SimpleXMLRPCServer):
    daemon_threads = True


if __name__ == "__main__":
    port = int(sys.argv[1])
    rate = float(sys.argv[2]) if len(sys.argv) > 2 else 10.0
    server = Server(("127.0.0.1", port), logRequests=False)
    server.register_instance(Oven(rate))
    print(f"oven on http://127.0.0.1:{port}", flush=True)
    server.serve_forever()
