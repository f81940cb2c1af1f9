#!/usr/bin/env python3
"""Stand-in for the oven's file-IO server t_mgt.py; the climate chamber isn't on these machines.

The test bench starts it as "python3 t_mgt.py" in its working folder and talks to it through three
files there: it writes ON or OFF into CMD_FILE and the set point into SET_FILE, and reads the last
line of GET_FILE, to which this simulated oven appends its reading every TICK seconds. While on, the
oven moves towards the set point, while off back towards the room temperature, RATE degrees a
second. It runs until it is killed.
"""
import time

CMD_FILE = "oven_cmd.txt"
SET_FILE = "oven_set.txt"
GET_FILE = "oven_get.txt"
ROOM = 25.0
RATE = 10.0
TICK = 0.2


def read(name, default):
    try:
        with open(name) as f:
            return f.read().strip() or default
    except OSError:
        return default


def main():
    temp = ROOM
    while True:
        on = read(CMD_FILE, "OFF") == "ON"
        try:
            target = float(read(SET_FILE, ROOM)) if on else ROOM
        except ValueError:
            target = temp
        step = RATE * TICK
        temp = target if abs(target - temp) <= step else temp + (step if target > temp else -step)
        with open(GET_FILE, "a") as f:
            f.write(f"{temp:.1f}\n")
        time.sleep(TICK)


if __name__ == "__main__":
    main()
