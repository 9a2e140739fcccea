#!/usr/bin/env python3
"""Stand-in for the game client, which can't be had here: a plain test client for the server.

It connects to the game port and reads packets as typed lines from stdin: a two-character header,
then fields; a whole number is sent as VL64, anything else (or text in double quotes) as a string.
Every server packet is printed with its control characters shown as [n].

Other lines:
  sleep SECONDS                      wait, so that the server's answers arrive
  mus open raw|ws|web [FORWARDED]    open a camera connection (closing the one before): raw MUS or a
                                     WebSocket on the MUS port, or a WebSocket on the web port with
                                     X-Forwarded-For
  mus SUBJECT [TEXT]                 send a MUS message with string content
  mus BINDATA FILE CHECKSUM          send a photo (the property list image, cs)
  mus GETBINDATA PHOTOID             fetch a photo; it is written to photo-PHOTOID.bin
Example: printf '@A "marco" "marco123"\\nsleep 1\\n' | python3 stubs/client.py
"""
import argparse, base64, hashlib, os, shlex, socket, struct, sys, threading, time

def vl64(value):
    magnitude = abs(value)
    chars = [magnitude & 3]
    magnitude >>= 2
    while magnitude:
        chars.append(magnitude & 0x3f)
        magnitude >>= 6
    chars[0] |= (len(chars) << 3) | (4 if value < 0 else 0)
    return "".join(chr(0x40 + c) for c in chars)

def b64(value, digits):
    return "".join(chr(0x40 + ((value >> (6 * i)) & 0x3f)) for i in reversed(range(digits)))

def field(token):
    if token.lstrip("-").isdigit() and not token.startswith('"'):
        return vl64(int(token))
    text = token[1:-1] if len(token) >= 2 and token[0] == token[-1] == '"' else token
    return b64(len(text.encode("latin-1")), 2) + text

def shown(text):
    return "".join(c if 32 <= ord(c) < 127 else "[%d]" % ord(c) for c in text)

def mus_frame(subject, content_type, content):
    def string(text):
        data = text if isinstance(text, bytes) else text.encode("latin-1")
        return struct.pack(">i", len(data)) + data + (b"\0" if len(data) % 2 else b"")
    body = struct.pack(">ii", 0, int(time.time())) + string(subject) + string("client") + struct.pack(">i", 1) + string("*")
    body += struct.pack(">h", content_type) + content
    return b"r\0" + struct.pack(">i", len(body)) + body

def mus_props(props):
    out = struct.pack(">i", len(props))
    for symbol, kind, value in props:
        out += struct.pack(">h", 2) + struct.pack(">i", len(symbol)) + symbol.encode() + (b"\0" if len(symbol) % 2 else b"")
        out += struct.pack(">h", kind)
        if kind != 1:
            out += struct.pack(">i", len(value))
        out += value + (b"\0" if len(value) % 2 else b"")
    return out

class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0
    def take(self, n):
        chunk = self.data[self.pos:self.pos + n]
        self.pos += n
        return chunk
    def int(self):
        return struct.unpack(">i", self.take(4))[0]
    def short(self):
        return struct.unpack(">h", self.take(2))[0]
    def string(self):
        n = self.int()
        text = self.take(max(n, 0))
        if n % 2:
            self.pos += 1
        return text

def print_mus(body, photo_id):
    r = Reader(body)
    r.int(); r.int()
    subject = r.string().decode("latin-1")
    r.string()
    for _ in range(r.int()):
        r.string()
    kind = r.short() if r.pos + 2 <= len(body) else 0
    if kind == 3:
        print("MUS %s %s" % (subject, shown(r.string().decode("latin-1"))), flush=True)
    elif kind == 10:
        props = {}
        for _ in range(r.int()):
            r.short()
            symbol = r.string().decode()
            t = r.short()
            value = r.take(4 if t == 1 else r.int())
            if t != 1 and len(value) % 2:
                r.pos += 1
            props[symbol] = value
        line = "MUS %s" % subject
        if "image" in props:
            name = "photo-%s.bin" % photo_id
            open(name, "wb").write(props["image"])
            line += " image %d bytes md5 %s (%s)" % (len(props["image"]), hashlib.md5(props["image"]).hexdigest(), name)
        if "time" in props:
            line += " time " + props["time"].decode("latin-1")
        if "cs" in props:
            line += " cs %d" % struct.unpack(">i", props["cs"])[0]
        print(line, flush=True)
    else:
        print("MUS %s" % subject, flush=True)

class Camera:
    """A camera connection: raw MUS frames, or the same frames inside masked WebSocket frames."""
    def __init__(self, host, port, websocket, forwarded=None):
        self.sock = socket.create_connection((host, port))
        self.websocket = websocket
        self.buffer = b""
        self.photo_id = None
        if websocket:
            key = base64.b64encode(os.urandom(16)).decode()
            request = "GET /mus HTTP/1.1\r\nHost: %s\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: %s\r\nSec-WebSocket-Version: 13\r\n" % (host, key)
            if forwarded:
                request += "X-Forwarded-For: %s\r\n" % forwarded
            self.sock.sendall((request + "\r\n").encode())
            reply = b""
            while b"\r\n\r\n" not in reply:
                chunk = self.sock.recv(1024)
                if not chunk:
                    break
                reply += chunk
            head, _, self.buffer = reply.partition(b"\r\n\r\n")
            print("WS " + head.split(b"\r\n")[0].decode(), flush=True)
        threading.Thread(target=self.read, daemon=True).start()

    def send(self, frame):
        if self.websocket:
            mask = os.urandom(4)
            header = bytes([0x82])
            n = len(frame)
            header += bytes([0x80 | n]) if n < 126 else bytes([0x80 | 126]) + struct.pack(">H", n) if n <= 0xFFFF else bytes([0x80 | 127]) + struct.pack(">Q", n)
            frame = header + mask + bytes(b ^ mask[i % 4] for i, b in enumerate(frame))
        self.sock.sendall(frame)

    def read(self):
        raw, mus = self.buffer, b""
        while True:
            if self.websocket:
                while len(raw) >= 2:
                    n, start = raw[1] & 0x7f, 2
                    if n == 126:
                        n, start = struct.unpack(">H", raw[2:4])[0], 4
                    elif n == 127:
                        n, start = struct.unpack(">Q", raw[2:10])[0], 10
                    if len(raw) < start + n:
                        break
                    mus, raw = mus + raw[start:start + n], raw[start + n:]
            else:
                mus, raw = mus + raw, b""
            while len(mus) >= 6 and len(mus) >= 6 + struct.unpack(">i", mus[2:6])[0]:
                length = struct.unpack(">i", mus[2:6])[0]
                print_mus(mus[6:6 + length], self.photo_id)
                mus = mus[6 + length:]
            try:
                chunk = self.sock.recv(65536)
            except OSError:
                chunk = b""
            if not chunk:
                print("MUS connection closed", flush=True)
                return
            raw += chunk

def read_game(sock):
    data = b""
    while True:
        chunk = sock.recv(65536)
        if not chunk:
            print("connection closed", flush=True)
            return
        data += chunk
        while b"\x01" in data:
            packet, data = data.split(b"\x01", 1)
            print("<< " + shown(packet.decode("latin-1")), flush=True)

def main():
    options = argparse.ArgumentParser(description="Stand-in game client")
    options.add_argument("--host", default="127.0.0.1")
    options.add_argument("--port", type=int, default=21000)
    options.add_argument("--mus-port", type=int, default=21001)
    options.add_argument("--web-port", type=int, default=21002)
    args = options.parse_args()

    game = socket.create_connection((args.host, args.port))
    threading.Thread(target=read_game, args=(game,), daemon=True).start()
    camera = None
    for line in sys.stdin:
        line = line.strip()
        if not line or line.startswith("#"):
            continue
        words = shlex.split(line, posix=False)
        if words[0] == "sleep":
            time.sleep(float(words[1]))
        elif words[0] == "mus" and words[1] == "open":
            try:
                camera and camera.sock.shutdown(socket.SHUT_RDWR)
            except OSError:
                pass
            if words[2] == "web":
                camera = Camera(args.host, args.web_port, True, words[3] if len(words) > 3 else None)
            else:
                camera = Camera(args.host, args.mus_port, words[2] == "ws")
        elif words[0] == "mus" and words[1] == "BINDATA":
            image = open(words[2], "rb").read()
            props = mus_props([("image", 20, image), ("cs", 1, struct.pack(">i", int(words[3])))])
            camera.send(mus_frame("BINDATA", 10, props))
        elif words[0] == "mus":
            if words[1] == "GETBINDATA":
                camera.photo_id = words[2]
            text = line.split(None, 2)[2] if len(words) > 2 else ""
            text = text[1:-1] if len(text) >= 2 and text[0] == text[-1] == '"' else text
            data = text.encode("latin-1")
            camera.send(mus_frame(words[1], 3, struct.pack(">i", len(data)) + data + (b"\0" if len(data) % 2 else b"")))
        else:
            packet = words[0] + "".join(field(w) for w in words[1:])
            raw = packet.encode("latin-1")
            game.sendall(b64(len(raw), 3).encode() + raw)
            print(">> " + shown(packet), flush=True)
    time.sleep(0.5)

if __name__ == "__main__":
    main()
