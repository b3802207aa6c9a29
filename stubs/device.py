#!/usr/bin/env python3
"""Stand-in for the alarm devices, not part of the product: plays one or more devices on a
virtual serial line, speaking the protocol that CControls defines.

It makes a pseudo-terminal pair and links the program's end in /dev under a name that Mono's
SerialPort.GetPortNames lists (root is needed for that). Each device has 512 bytes of memory:
all zero but the version byte at address 3 (0x81), unless --memory gives the first bytes.
It answers read (0x8A), write (0x39) and reset (0x55 0x77) for its addresses and stays silent
for any other address. It prints one line per frame it receives. SIGTERM or Ctrl+C stops it
and removes the link.

    python3 stubs/device.py --addresses 1,3 [--port /dev/ttyUSB-stub] [--memory file.bin]
"""
import argparse
import os
import signal
import sys
import tty

SIZE = 512


def crc16(data):
    crc = 0xFFFF
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def with_crc(data):
    crc = crc16(data)
    return bytes(data) + bytes([crc & 0xFF, crc >> 8])


def frame_length(buffer):
    """Length of the request at the start of buffer, or None while it is incomplete."""
    if len(buffer) < 4:
        return None
    if buffer[3] == 0x55:
        return 7
    if len(buffer) < 7:
        return None
    return 9 + (buffer[6] if buffer[3] == 0x39 else 0)


def answer(request, memories):
    address, command = request[2], request[3]
    device = memories.get(address)
    if command == 0x55:
        print("addr=%d reset%s" % (address, "" if device else " silent"), flush=True)
        return b"\x55" if device else b""
    start, count = request[4] | request[5] << 8, request[6]
    name = {0x8A: "read", 0x39: "write"}.get(command, "cmd=0x%02X" % command)
    print("addr=%d %s mem=0x%04X count=%d%s" % (address, name, start, count, "" if device else " silent"), flush=True)
    if not device or start + count > SIZE:
        return b""
    if command == 0x8A:
        return with_crc(bytes([address, command, count]) + device[start:start + count])
    if command == 0x39:
        device[start:start + count] = request[7:7 + count]
        return b"\x55"
    return b""


def serve(master, memories):
    buffer = bytearray()
    while True:
        buffer += os.read(master, 1024)
        while True:
            start = buffer.find(b"\x5F\x5A")
            skipped = buffer[:start] if start >= 0 else buffer
            # Bytes before the header: a Modbus wake-up frame is reported, anything else dropped.
            if len(skipped) >= 11 and skipped[1] == 0x10 and with_crc(skipped[:9]) == skipped[:11]:
                print("modbus addr=%d wake-up reg=0x%04X" % (skipped[0], skipped[2] << 8 | skipped[3]), flush=True)
                del buffer[:11]
                continue
            if start < 0:
                del buffer[:max(0, len(buffer) - 10)]
                break
            del buffer[:start]
            length = frame_length(buffer)
            if length is None or len(buffer) < length:
                break
            request = bytes(buffer[:length])
            if with_crc(request[:-2]) == request:
                reply = answer(request, memories)
                if reply:
                    os.write(master, reply)
                del buffer[:length]
            else:
                del buffer[:2]


def main():
    parser = argparse.ArgumentParser(description="Alarm device stand-in on a virtual serial port")
    parser.add_argument("--port", default="/dev/ttyUSB-stub", help="link made in /dev for the program's end")
    parser.add_argument("--addresses", default="1", help="comma-separated device addresses, 0..126")
    parser.add_argument("--memory", help="file with the first bytes of each device's memory")
    args = parser.parse_args()

    initial = bytearray(SIZE)
    initial[3] = 0x81
    if args.memory:
        with open(args.memory, "rb") as f:
            data = f.read(SIZE)
        initial[:len(data)] = data
    memories = {int(a): bytearray(initial) for a in args.addresses.split(",")}

    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.port):
        os.unlink(args.port)
    os.symlink(os.ttyname(slave), args.port)
    for stop in (signal.SIGTERM, signal.SIGINT):
        signal.signal(stop, lambda *_: sys.exit(0))
    print("ready %s -> %s, devices %s" % (args.port, os.ttyname(slave), args.addresses), flush=True)
    try:
        # The slave end stays open here too, so reads go on while the program has the port closed.
        serve(master, memories)
    finally:
        os.unlink(args.port)


if __name__ == "__main__":
    main()
