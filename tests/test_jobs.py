#!/usr/bin/env python3
"""One test a job of the program, end to end: the built exe runs under Mono on its own Xvfb with the
stand-ins of stubs/, as start.sh runs it. The tests read what the stand-ins see: the bridge tool's
calls, the lines the game gets, the hooks' answers and the X cursor. Run after build.sh."""
import ctypes
import os
import shutil
import signal
import socket
import subprocess
import sys
import tempfile
import threading
import time

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
W, H = 1280, 800
results = []


def wait(check, timeout=20):
    end = time.time() + timeout
    while time.time() < end:
        if check():
            return True
        time.sleep(0.1)
    return check()


def cursor():
    out = subprocess.check_output(["xdotool", "getmouselocation", "--shell"], text=True)
    v = dict(line.split("=") for line in out.split())
    return int(v["X"]), int(v["Y"])


class Session:
    """The program beside an emulator (bridge tool in a parent folder's subfolder, as FindAdb
    searches) and, when asked, the game."""

    def __init__(self, bridge="device", game=True, args=()):
        self.dir = tempfile.mkdtemp()
        os.makedirs(self.dir + "/Emu/bin")
        os.makedirs(self.dir + "/Emu/shell")
        shutil.copy(ROOT + "/stubs/emulator/dnplayer", self.dir + "/Emu/bin/dnplayer")
        shutil.copy(ROOT + "/stubs/emulator/adb.exe", self.dir + "/Emu/shell/adb.exe")
        self.state = self.dir + "/Emu/shell/adb-state"
        self.emulator = self.game = None
        self.lines = []
        if bridge is not None:
            self.start_emulator(bridge)
        if game:
            self.game = subprocess.Popen([sys.executable, ROOT + "/stubs/game.py"], stdin=subprocess.PIPE,
                                         stdout=subprocess.PIPE, text=True)
            threading.Thread(target=self.read_game, daemon=True).start()
        os.mkfifo(self.dir + "/input")
        self.input = os.open(self.dir + "/input", os.O_RDWR)
        env = dict(os.environ, WIN32_INPUT=self.dir + "/input", LD_LIBRARY_PATH=ROOT + "/build/stubs")
        self.out = open(self.dir + "/out", "w+")
        self.err = open(self.dir + "/err", "w+")
        self.program = subprocess.Popen(["mono", ROOT + "/build/bin/PcControls.exe"] + list(args), env=env,
                                        stdout=self.out, stderr=self.err)

    def start_emulator(self, bridge):
        if self.emulator:
            self.emulator.kill()
            self.emulator.wait()
        cmd = [self.dir + "/Emu/bin/dnplayer"] + ([] if bridge == "off" else ["5555", bridge])
        self.emulator = subprocess.Popen(cmd)

    def read_game(self):
        for line in self.game.stdout:
            self.lines.append(line.rstrip("\n"))

    def tell_game(self, cmd):
        self.game.stdin.write(cmd + "\n")
        self.game.stdin.flush()

    def events(self, *lines):
        os.write(self.input, "".join(line + "\n" for line in lines).encode())

    def front(self):
        self.events("front %d 0 0 800 600" % self.emulator.pid)

    def calls(self):
        try:
            return open(self.state + "/calls").read().splitlines()
        except FileNotFoundError:
            return []

    def hooks(self):
        self.err.seek(0)
        return self.err.read()

    def sent(self, start=0):
        """The game's lines from index start on, without its own # notes."""
        return [line for line in self.lines[start:] if not line.startswith("#")]

    def connected(self, timeout=30):
        return wait(lambda: self.lines.count("# connected") > self.lines.count("# closed"), timeout)

    def capture(self):
        """Links, then starts a match with the emulator in front and the cursor elsewhere."""
        assert self.connected(), "no link"
        subprocess.run(["xdotool", "mousemove", "100", "100"])
        self.front()
        self.tell_game("1")
        assert wait(lambda: cursor() == (W - 1, H - 1), 10), "cursor not parked: %s" % (cursor(),)

    def receives(self, n, want):
        """Asserts that the game's lines from index n on come to exactly want."""
        assert wait(lambda: len(self.sent(n)) >= len(want), 5) and self.sent(n) == want, self.sent(n)

    def __enter__(self):
        return self

    def __exit__(self, *exc):
        for p in (self.program, self.emulator, self.game):
            if p and p.poll() is None:
                p.kill()
                p.wait()
        if os.path.isdir(self.state):
            for f in os.listdir(self.state):
                if f.startswith("forward-"):
                    try:
                        os.kill(int(open(self.state + "/" + f).read()), signal.SIGTERM)
                    except (ProcessLookupError, ValueError):
                        pass
        os.close(self.input)
        shutil.rmtree(self.dir, ignore_errors=True)


def close_window(title):
    """Asks the window to close, as its title bar's close button does (WM_DELETE_WINDOW)."""
    wid = int(subprocess.check_output(["xdotool", "search", "--name", "^%s$" % title], text=True).split()[0])
    x = ctypes.CDLL("libX11.so.6")
    x.XOpenDisplay.restype = ctypes.c_void_p
    x.XInternAtom.argtypes = [ctypes.c_void_p, ctypes.c_char_p, ctypes.c_int]
    x.XSendEvent.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.c_int, ctypes.c_long, ctypes.c_void_p]
    x.XFlush.argtypes = x.XCloseDisplay.argtypes = [ctypes.c_void_p]
    dpy = x.XOpenDisplay(None)
    ev = (ctypes.c_long * 24)()
    ev[0] = 33                                  # ClientMessage
    ev[4] = wid
    ev[5] = x.XInternAtom(dpy, b"WM_PROTOCOLS", 0)
    ev[6] = 32                                  # format
    ev[7] = x.XInternAtom(dpy, b"WM_DELETE_WINDOW", 0)
    x.XSendEvent(dpy, wid, 0, 0, ev)
    x.XFlush(dpy)
    x.XCloseDisplay(dpy)


def test(fn):
    results.append(fn)
    return fn


# --- the jobs ---

@test
def job1_start_opens_the_window():
    with Session(bridge=None, game=False) as s:
        assert wait(lambda: subprocess.run(["xdotool", "search", "--name", "^PrismOPS PC$"],
                                           stdout=subprocess.DEVNULL).returncode == 0), "no window"
        time.sleep(2)
        assert s.program.poll() is None, "the program did not stay up"


@test
def job2_discovery_no_emulator_bridge_off_game_not_open():
    with Session(bridge=None, game=False) as s:
        time.sleep(6)
        assert s.calls() == [], "ran the bridge tool with no emulator: %s" % s.calls()
        s.start_emulator("off")
        assert wait(lambda: "connect 127.0.0.1:5557" in s.calls()), s.calls()
        time.sleep(3)
        assert not any("forward" in c for c in s.calls()), "forwarded with bridge debugging off"
        s.start_emulator("device")
        assert wait(lambda: "-s 127.0.0.1:5555 forward tcp:27316 tcp:27315" in s.calls()), s.calls()
        assert s.program.poll() is None


@test
def job3_connects_and_reconnects_after_the_link_drops():
    with Session() as s:
        assert s.connected(), "no link"
        s.tell_game("drop")
        assert wait(lambda: "# closed" in s.lines, 5)
        assert s.connected(), "did not connect again"


@test
def job4_capture_follows_the_game_f8_and_left_alt():
    with Session() as s:
        s.capture()

        def cursor_at(where, after):
            assert wait(lambda: cursor() == where, 5), "%s: cursor at %s" % (after, cursor())

        centre, park = (400, 300), (W - 1, H - 1)
        s.tell_game("0")
        cursor_at(centre, "c 0")
        s.tell_game("1")
        cursor_at(park, "c 1")
        s.events("key 0x77 down", "key 0x77 up")
        cursor_at(centre, "F8")
        s.events("key 0x77 down", "key 0x77 up")
        cursor_at(park, "F8 again")
        s.events("key 0xA4 down")
        cursor_at(centre, "Left Alt down")
        s.events("key 0xA4 up")
        cursor_at(park, "Left Alt up")
        assert "key 0x77 down -> swallowed" in s.hooks(), "F8 passed on"


@test
def job5_keys_relay_drop_repeats_and_log():
    with Session(args=["--log"]) as s:
        s.capture()
        n = len(s.lines)
        s.events("key 0x57 down", "key 0x57 down", "key 0xAD down", "key 0x20 down", "key 0x57 up", "key 0xAD up",
                 "key 0x20 up")
        want = ["k W 1", "k Space 1", "k W 0", "k Space 0"]
        s.receives(n, want)
        assert "key 0x57 down -> swallowed" in s.hooks(), "key passed on while capturing"
        s.out.seek(0)
        assert s.out.read().split("\n")[:4] == want, "--log did not echo"


@test
def job6_buttons_and_wheel():
    with Session() as s:
        s.capture()
        n = len(s.lines)
        s.events(*["button %s %s" % (b, d) for b in ("left", "right", "middle", "x1", "x2") for d in ("down", "up")])
        s.events("wheel 1", "wheel -1")
        want = ["k Mouse%d %d" % (i, d) for i in range(5) for d in (1, 0)]
        s.receives(n, want + ["k WheelUp 1", "k WheelUp 0", "k WheelDown 1", "k WheelDown 0"])
        # Without capture, with the emulator in front, the left button stays with the emulator.
        s.tell_game("0")
        assert wait(lambda: "x" in s.sent(n), 5)
        n = len(s.lines)
        s.events("button left down", "button left up", "button right down", "button right up", "wheel 1")
        s.receives(n, ["k Mouse1 1", "k Mouse1 0", "k WheelUp 1", "k WheelUp 0"])


def motion(s, n):
    """The sum of the motion lines from index n on, and how many there were."""
    moves = [line.split() for line in s.sent(n) if line.startswith("m ")]
    return sum(int(m[1]) for m in moves), sum(int(m[2]) for m in moves), len(moves)


@test
def job7_motion_is_summed():
    with Session() as s:
        s.capture()
        n = len(s.lines)
        s.events(*["move 3 1", "move 2 -1"] * 10)
        assert wait(lambda: motion(s, n)[:2] == (50, 0), 5), s.sent(n)
        assert motion(s, n)[2] < 20, "motion not summed: %s" % s.sent(n)


@test
def job8_lets_go_on_release_and_on_close():
    with Session() as s:
        s.capture()
        n = len(s.lines)
        s.events("key 0x41 down", "button right down")
        assert wait(lambda: len(s.sent(n)) == 2, 5)
        s.tell_game("0")
        assert wait(lambda: "x" in s.sent(n), 5), s.sent(n)
        assert sorted(s.sent(n)[2:4]) == ["k A 0", "k Mouse1 0"] and s.sent(n)[4] == "x", s.sent(n)
        n = len(s.lines)
        close_window("PrismOPS PC")
        assert wait(lambda: s.program.poll() is not None, 10), "still running"
        assert wait(lambda: "# closed" in s.lines[n:], 5) and s.sent(n) == ["x"], s.lines[n:]


# --- the rules the jobs rest on ---

@test
def rule_handshake_must_start_with_c():
    taken = []
    with socket.create_server(("127.0.0.1", 27315)) as server, Session(game=False):
        server.settimeout(1)
        end = time.time() + 25
        while len(taken) < 2 and time.time() < end:
            try:
                conn = server.accept()[0]
            except socket.timeout:
                continue
            conn.sendall(b"h 1\n")
            conn.settimeout(5)
            taken.append(conn.recv(16) == b"")        # the program hangs up
        assert taken == [True, True], "a wrong handshake was taken as a link: %s" % taken


@test
def rule_unauthorized_device_is_not_ready():
    with Session(bridge="unauthorized") as s:
        assert wait(lambda: s.calls().count("devices") >= 4), s.calls()
        assert "disconnect 127.0.0.1:5555" in s.calls(), "a listed device that is not ready was kept"
        assert not any("forward" in c for c in s.calls()) and "# connected" not in s.lines


@test
def rule_motion_without_capture_is_not_sent():
    with Session() as s:
        assert s.connected()
        s.front()
        n = len(s.lines)
        # A key let go with Left Alt held, or after focus moved, is still let go.
        s.events("move 5 5", "key 0x41 down", "key 0xA4 down", "key 0x41 up", "key 0xA4 up", "key 0x53 down",
                 "front 1 0 0 800 600", "key 0x53 up")
        assert wait(lambda: len(s.sent(n)) >= 4, 5)
        time.sleep(0.5)
        assert s.sent(n) == ["k A 1", "k A 0", "k S 1", "k S 0"], s.sent(n)


def main():
    os.chdir(ROOT)
    subprocess.run(["pkill", "-x", "dnplayer"])
    display = next(d for d in range(42, 99) if not os.path.exists("/tmp/.X%d-lock" % d))
    xvfb = subprocess.Popen(["Xvfb", ":%d" % display, "-screen", "0", "%dx%dx24" % (W, H)],
                            stderr=subprocess.DEVNULL)
    os.environ["DISPLAY"] = ":%d" % display
    wait(lambda: subprocess.run(["xdotool", "getmouselocation"], stdout=subprocess.DEVNULL,
                                stderr=subprocess.DEVNULL).returncode == 0, 10)
    passed = failed = 0
    try:
        for fn in results:
            if len(sys.argv) > 1 and not any(a in fn.__name__ for a in sys.argv[1:]):
                continue
            try:
                fn()
                passed += 1
                print("PASS", fn.__name__, flush=True)
            except Exception as e:
                failed += 1
                print("FAIL", fn.__name__, "-", type(e).__name__, e, flush=True)
    finally:
        xvfb.terminate()
    print("%d passed, %d failed" % (passed, failed))
    sys.exit(1 if failed else 0)


if __name__ == "__main__":
    main()
