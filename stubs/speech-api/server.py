#!/usr/bin/env python3
"""Stands in for the text-to-speech web API that Program.cs calls, on this machine.

Only the three calls the program makes: GET /v1/user, POST /v1/text-to-speech/{voice_id} (spoken by
espeak-ng) and POST /v1/sound-generation (tones made from the text); lame encodes both as MP3.
Start: python3 server.py --port PORT --key KEY (port 0 picks a free one; the address is printed first).
"""
import argparse, io, json, math, struct, subprocess, threading, wave
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SAMPLE_RATE = 22050
characters_spoken = 0
count_lock = threading.Lock()


def to_mp3(wav):
    """The WAV's MP3, at 44.1 kHz: NLayer, which the audio stand-in reads lengths with, misreads 22.05 kHz MP3."""
    return subprocess.run(["lame", "--quiet", "--resample", "44.1", "-", "-"], input=wav,
                          capture_output=True, check=True).stdout


def tones(text):
    """One tone a character: its pitch and length follow the character's code."""
    frames = bytearray()
    for ch in text:
        code = ord(ch)
        pitch, length = 220 + (code % 48) * 15, 0.06 + (code % 5) * 0.03
        for i in range(int(SAMPLE_RATE * length)):
            frames += struct.pack("<h", int(12000 * math.sin(2 * math.pi * pitch * i / SAMPLE_RATE)))
    out = io.BytesIO()
    with wave.open(out, "wb") as w:
        w.setnchannels(1)
        w.setsampwidth(2)
        w.setframerate(SAMPLE_RATE)
        w.writeframes(bytes(frames))
    return out.getvalue()


def field_out_of_range(settings):
    for name, low, high in (("stability", 0, 1), ("similarity_boost", 0, 1), ("style", 0, 1), ("speed", 0.7, 1.2)):
        if name in settings and not low <= settings[name] <= high:
            return name
    return None


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type="application/json"):
        if content_type == "application/json":
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def refuse(self, status, field, message):
        self.answer(status, {"detail": {"status": field, "message": message}})

    def authorized(self):
        if self.headers.get("xi-api-key") == self.server.key:
            return True
        self.refuse(401, "invalid_api_key", "Invalid API key")
        return False

    def do_GET(self):
        if not self.authorized():
            return
        if self.path != "/v1/user":
            return self.refuse(404, "not_found", "Not found")
        self.answer(200, {"subscription": {"character_count": characters_spoken}})

    def do_POST(self):
        global characters_spoken
        if not self.authorized():
            return
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        text = body.get("text") or ""
        if self.path == "/v1/sound-generation":
            if not text:
                return self.refuse(400, "text", "text must not be empty")
            return self.answer(200, to_mp3(tones(text)), "audio/mpeg")
        if not self.path.startswith("/v1/text-to-speech/") or self.path == "/v1/text-to-speech/":
            return self.refuse(404, "voice_id", "voice not found")
        if not text:
            return self.refuse(400, "text", "text must not be empty")
        settings = body.get("voice_settings") or {}
        field = field_out_of_range(settings)
        if field:
            return self.refuse(400, field, f"{field} is out of range")
        rate = str(int(175 * settings.get("speed", 1.0)))
        mp3 = to_mp3(subprocess.run(["espeak-ng", "--stdout", "-s", rate, text], capture_output=True, check=True).stdout)
        with count_lock:
            characters_spoken += len(text)
        self.answer(200, mp3, "audio/mpeg")

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--key", required=True)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.key = args.key
    print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
