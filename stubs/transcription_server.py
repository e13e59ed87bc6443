#!/usr/bin/env python3
"""Stand-in for the speech-to-text services Spanreed sends its recordings to: Speaches, an
external server with Basic auth, and OpenAI's transcription API.

One server on 127.0.0.1 takes their request, a multipart POST with the audio in `file`, on any
path ending in /audio/transcriptions. It converts the audio (WAV or MP3) with sox to 16 kHz mono
16-bit WAV, has Debian's pocketsphinx transcribe it, and answers {"text": ...} with what
pocketsphinx heard. With --key it demands `Bearer KEY`; with --user and --password it demands
that Basic pair; a missing or wrong credential answers 401, a request without `file` 400.
"""
import argparse
import base64
import json
import os
import subprocess
import tempfile
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def transcribe(audio):
    """Returns what pocketsphinx hears in the audio, a WAV or MP3 file's bytes."""
    with tempfile.TemporaryDirectory() as folder:
        source = os.path.join(folder, "upload")
        converted = os.path.join(folder, "speech.wav")
        with open(source, "wb") as file:
            file.write(audio)
        kind = "wav" if audio[:4] == b"RIFF" else "mp3"
        subprocess.run(["sox", "-t", kind, source, "-r", "16000", "-c", "1", "-b", "16", converted],
                       check=True, capture_output=True, text=True)
        heard = subprocess.run(["pocketsphinx_continuous", "-infile", converted, "-logfn", os.devnull],
                               check=True, capture_output=True, text=True)
        return " ".join(line.strip() for line in heard.stdout.splitlines() if line.strip())


class Handler(BaseHTTPRequestHandler):
    expected_authorization = None

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not self.path.split("?")[0].endswith("/audio/transcriptions"):
            return self.answer(404, {"error": "not found"})
        if self.expected_authorization and self.headers.get("Authorization") != self.expected_authorization:
            return self.answer(401, {"error": "invalid credentials"})
        header = b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n"
        form = BytesParser(policy=HTTP).parsebytes(header + body)
        files = [part for part in form.iter_parts() if part.get_param("name", header="content-disposition") == "file"] \
            if form.is_multipart() else []
        if not files:
            return self.answer(400, {"error": "the request has no file"})
        try:
            text = transcribe(files[0].get_payload(decode=True))
        except subprocess.CalledProcessError as error:
            return self.answer(400, {"error": error.stderr.strip() if error.stderr else str(error)})
        self.answer(200, {"text": text})


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8000)
    parser.add_argument("--key", help="demand Authorization: Bearer KEY")
    parser.add_argument("--user", help="demand Basic auth with this user")
    parser.add_argument("--password", default="", help="the Basic auth password")
    args = parser.parse_args()
    if args.key:
        Handler.expected_authorization = "Bearer " + args.key
    elif args.user:
        pair = f"{args.user}:{args.password}".encode()
        Handler.expected_authorization = "Basic " + base64.b64encode(pair).decode()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"Listening on http://127.0.0.1:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
