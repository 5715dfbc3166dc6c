#!/usr/bin/env python3
"""Stand-in for a Finders Keepers Wiimote client: the program on a player's PC that reads up to
four Wiimotes and sends their state to the server. This one sends one 64-byte packet with the
state given on its command line, e.g.
    python3 stubs/wiimote_client.py --client 1 --wiimote 0 --dpad up
The server keeps a Wiimote's last state until its next packet and clears it at each reset."""
import argparse
import socket
import struct

DPAD_BITS = {'up': 1, 'down': 2, 'left': 4, 'right': 16}


def packet(args):
    dpad = sum(DPAD_BITS[name] for name in args.dpad)
    ir1, ir2 = args.ir1 or (0, 0), args.ir2 or (0, 0)
    data = struct.pack('<4B3dB2iB2iB', args.client, args.wiimote, args.a, args.b, *args.accel,
                       args.ir1 is not None, *ir1, args.ir2 is not None, *ir2, dpad)
    return data.ljust(64, b'\0')


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--host', default='localhost', help='the server (default: localhost)')
    parser.add_argument('--port', type=int, default=5100)
    parser.add_argument('--client', type=int, default=1, help='client number, 1-4')
    parser.add_argument('--wiimote', type=int, default=0, help='Wiimote on this client, 0-3')
    parser.add_argument('--a', action='store_true', help='A held')
    parser.add_argument('--b', action='store_true', help='B held')
    parser.add_argument('--dpad', nargs='*', default=[], choices=sorted(DPAD_BITS))
    parser.add_argument('--accel', nargs=3, type=float, default=(0, 0, 0), metavar=('X', 'Y', 'Z'))
    parser.add_argument('--ir1', nargs=2, type=int, metavar=('X', 'Y'), help='IR dot 1 seen there')
    parser.add_argument('--ir2', nargs=2, type=int, metavar=('X', 'Y'), help='IR dot 2 seen there')
    args = parser.parse_args()
    with socket.socket(socket.AF_INET, socket.SOCK_DGRAM) as sender:
        sender.sendto(packet(args), (args.host, args.port))


if __name__ == '__main__':
    main()
