#!/usr/bin/env python3
"""Stand-in for a serial weighing scale.

It writes weight frames (N.NNNkg followed by ETX, 0x03) to a pseudo-terminal and, inside a private
mount namespace (unshare -m), binds that pseudo-terminal over a serial device that SerialPort lists
(by default /dev/ttyS0), then runs the command that it is given there. The machine's own port is
left alone. Needs root, as unshare and mount do.

    python3 stubs/scale/scale.py [--weight 1.250] [--continuous] [--port /dev/ttyS0] -- COMMAND...
"""
import argparse
import os
import pty
import subprocess
import sys
import threading
import time
import tty

parser = argparse.ArgumentParser()
parser.add_argument("--weight", default="1.250", help="the weight sent, in kg")
parser.add_argument("--continuous", action="store_true", help="send a frame every 100 ms, without pause")
parser.add_argument("--port", default="/dev/ttyS0", help="the listed serial device to stand over")
parser.add_argument("--inside", action="store_true", help=argparse.SUPPRESS)
parser.add_argument("command", nargs=argparse.REMAINDER)
args = parser.parse_args()
command = args.command[1:] if args.command[:1] == ["--"] else args.command

if not args.inside:
    # The bind mount must not reach the rest of the machine.
    sys.exit(subprocess.call(["unshare", "-m", "--propagation", "private", sys.executable, __file__,
                              "--inside", "--weight", args.weight, "--port", args.port,
                              *(["--continuous"] if args.continuous else []), "--", *command]))

controller, device = pty.openpty()
tty.setraw(device)
subprocess.check_call(["mount", "--bind", os.ttyname(device), args.port])
frame = f"{float(args.weight):.3f}kg".encode("ascii") + b"\x03"


def send_frames():
    # Like a scale once the weight settles: a few frames, then quiet, over and over; the reader
    # takes the last weight after 750 ms without another frame. In continuous mode there is no
    # quiet. A closed terminal ends the thread.
    while True:
        try:
            for _ in range(3):
                os.write(controller, frame)
                time.sleep(0.1)
        except OSError:
            return
        if not args.continuous:
            time.sleep(1.5)


threading.Thread(target=send_frames, daemon=True).start()
print(f"[balanza] {args.weight} kg en {args.port}", flush=True)
sys.exit(subprocess.call(command))
