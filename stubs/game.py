#!/usr/bin/env python3
"""Stand-in for the game inside the emulator: its end of the link, on 127.0.0.1:27315. On each
connection it sends the handshake "c 1" while it wants the mouse (in a match), else "c 0", and prints
"# connected", every line it gets and "# closed". Lines on its input: "1" or "0" start or end a match
and send "c 1" / "c 0" on the open links, "drop" closes them. Closing the game drops them too."""
import socket
import sys
import threading

want = "0"
links = []


def serve(conn):
    links.append(conn)
    conn.sendall(("c %s\n" % want).encode())
    print("# connected", flush=True)
    for line in conn.makefile("rb"):
        print(line.decode("ascii", "replace").rstrip("\n"), flush=True)
    print("# closed", flush=True)
    links.remove(conn)


def commands():
    global want
    for line in sys.stdin:
        cmd = line.strip()
        if cmd in ("0", "1"):
            want = cmd
        for conn in list(links):
            if cmd in ("0", "1"):
                conn.sendall(("c %s\n" % want).encode())
            elif cmd == "drop":
                conn.shutdown(socket.SHUT_RDWR)


threading.Thread(target=commands, daemon=True).start()
server = socket.create_server(("127.0.0.1", 27315))
while True:
    threading.Thread(target=serve, args=(server.accept()[0],), daemon=True).start()
