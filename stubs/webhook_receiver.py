#!/usr/bin/python3
"""webhook_receiver.py: a stand-in webhook receiver for tests and tries, on 127.0.0.1 only.

It records each POST as one JSON line {"path", "status", "headers", "body"} in --log and answers the
status it is told to: a path whose last segment is a status code answers that code (for example
http://127.0.0.1:<port>/hook/429 answers 429 and /hook/503 answers 503), any other path answers --status
(default 200). A GET is answered by the same rule and not recorded, so the receiver can also stand for
a watched server or an internet check (a path ending in /503 is a server that is down). On start it
prints one line "webhook-receiver: listening on http://127.0.0.1:<port>".

usage: webhook_receiver.py --log FILE [--port N] [--status CODE]
"""

import argparse
import json
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Receiver(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def status(self):
        last = self.path.rstrip("/").rsplit("/", 1)[-1]
        return int(last) if last.isdigit() and len(last) == 3 else self.server.status

    def do_GET(self):
        self.send_response(self.status())
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        status = self.status()
        with self.server.lock, open(self.server.log, "a", encoding="utf-8") as f:
            f.write(json.dumps({"path": self.path, "status": status, "headers": dict(self.headers),
                                "body": body.decode("utf-8", "replace")}) + "\n")
        self.send_response(status)
        self.send_header("Content-Length", "0")
        self.end_headers()


def main():
    parser = argparse.ArgumentParser(description="webhook receiver stand-in")
    parser.add_argument("--log", required=True)
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--status", type=int, default=200)
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Receiver)
    server.log, server.status, server.lock = args.log, args.status, threading.Lock()
    print(f"webhook-receiver: listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
