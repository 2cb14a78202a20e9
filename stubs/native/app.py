#!/usr/bin/env python3
"""Stand-in for an app whose traffic the callout driver redirects (with the ClientRunTime
stand-in, libClientRunTime.so, playing the driver inside the running client).

TCP: binds a source port, announces the connection to the driver with an `io` command on the
driver control port (setting driver_control_port), connects from that source port to the port
the driver answers (redirect or block port; straight to the destination on bypass) and relays
stdin to the connection and the connection to stdout.

UDP (IPv4): announces the conversation the same way, then sends each chunk read from stdin as one
datagram from its source port to the UDP proxy port the driver answered, behind the 20-byte WSO
header (WsoUdpHeader in src/WsdDnsDs.cs), and writes any datagram it gets back to stdout.

The driver's answer goes to stderr as `driver: <action> <port> <index>`.

    python3 app.py [--control-port N] [--pid N] [--path P] tcp|udp DEST_IP DEST_PORT
"""
import argparse
import ipaddress
import os
import select
import socket
import struct
import sys


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--control-port", type=int, default=47001)
    parser.add_argument("--pid", type=int, default=os.getpid())
    parser.add_argument("--path", default=os.path.realpath(sys.executable))
    parser.add_argument("protocol", choices=["tcp", "udp"])
    parser.add_argument("dest_ip")
    parser.add_argument("dest_port", type=int)
    args = parser.parse_args()

    v6 = ipaddress.ip_address(args.dest_ip).version == 6
    family, loopback = (socket.AF_INET6, "::1") if v6 else (socket.AF_INET, "127.0.0.1")
    sock = socket.socket(family, socket.SOCK_STREAM if args.protocol == "tcp" else socket.SOCK_DGRAM)
    sock.bind((loopback, 0))
    src_port = sock.getsockname()[1]

    control = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    control.settimeout(30)
    command = "io %s %s %d %s %d %d %s" % (args.protocol, loopback, src_port, args.dest_ip, args.dest_port,
                                           args.pid, args.path)
    control.sendto(command.encode(), ("127.0.0.1", args.control_port))
    answer = control.recv(512).decode()
    print("driver:", answer, file=sys.stderr, flush=True)
    action, port = answer.split()[0], int(answer.split()[1])
    if action == "error" or (action != "bypass" and port == 0):
        return 1

    if args.protocol == "tcp":
        sock.connect((args.dest_ip, args.dest_port) if action == "bypass" else (loopback, port))
        relay_tcp(sock)
    else:
        if v6:
            print("UDP over IPv6 is not played", file=sys.stderr)
            return 1
        # dst address, dst port, src address, pid, src port; ports as [hi, lo, 0, 0]
        header = (socket.inet_aton(args.dest_ip) + bytes([args.dest_port >> 8, args.dest_port & 0xFF, 0, 0])
                  + socket.inet_aton(loopback) + struct.pack("<I", args.pid)
                  + bytes([src_port >> 8, src_port & 0xFF, 0, 0]))
        target = (args.dest_ip, args.dest_port) if action == "bypass" else (loopback, port)
        relay_udp(sock, target, b"" if action == "bypass" else header)
    return 0


def relay_tcp(sock):
    inputs = [sys.stdin.buffer, sock]
    while True:
        for readable in select.select(inputs, [], [])[0]:
            if readable is sock:
                data = sock.recv(65536)
                if not data:
                    return
                sys.stdout.buffer.write(data)
                sys.stdout.buffer.flush()
            else:
                data = os.read(sys.stdin.fileno(), 65536)
                if data:
                    sock.sendall(data)
                else:
                    sock.shutdown(socket.SHUT_WR)
                    inputs.remove(sys.stdin.buffer)


def relay_udp(sock, target, header):
    while True:
        for readable in select.select([sys.stdin.buffer, sock], [], [])[0]:
            if readable is sock:
                sys.stdout.buffer.write(sock.recv(65536))
                sys.stdout.buffer.flush()
            else:
                data = os.read(sys.stdin.fileno(), 65536)
                if not data:
                    return
                sock.sendto(header + data, target)


if __name__ == "__main__":
    sys.exit(main())
