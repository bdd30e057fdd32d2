#!/usr/bin/python3
"""outside_https.py: the HTTPS stand-in for the services the agent reaches by name on the internet.

A stand-in for tests and tries on a machine with no internet: an HTTP CONNECT proxy on 127.0.0.1 that
ends TLS itself with certificates from its own test CA, so the agent reaches it through the standard
proxy variables without a change to its code:

    HTTPS_PROXY=http://127.0.0.1:<port> NO_PROXY=127.0.0.1,localhost SSL_CERT_FILE=<dir>/ca.pem lansavio-agent ...

Behind the proxy it answers, for every host asked for (nothing is passed on, nothing leaves the machine):
  - api.twilio.com: the Messages API (POST /2010-04-01/Accounts/<sid>/Messages.json). Basic auth must be the
    account_sid and auth_token of --twilio-credentials (the agent's own credentials file), From its "from";
    To, From and Body are form fields. A sent message is stored in <dir>/twilio-messages.jsonl and answered
    201 with its sid (SM...); a number given with --stopped answers Twilio's 400 with code 21610. GET on the
    same address lists the stored messages.
  - any other host: GET of <lists>/<host>/<path> when --lists holds that file (the public threat lists, e.g.
    <lists>/www.spamhaus.org/drop/drop.txt); anything else is 404 "not found" (also the licence revocation
    list: nothing can sign one).
On start it makes <dir>/ca.pem (the CA to trust) and <dir>/localhost.pem with localhost.key (a server
certificate for 127.0.0.1 and localhost, e.g. for aiosmtpd's STARTTLS), then prints one line
"outside-https: listening on 127.0.0.1:<port>" and serves until stopped. Every request is logged to
<dir>/requests.log as "<host> <method> <path> <status>".

usage: outside_https.py --dir DIR [--port N] [--lists FOLDER] [--twilio-credentials FILE] [--stopped +1...]...
Needs Debian's python3-cryptography.
"""

import argparse
import base64
import datetime
import ipaddress
import json
import os
import secrets
import socketserver
import ssl
import sys
import tempfile
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec
from cryptography.x509.oid import ExtendedKeyUsageOID, NameOID

TWILIO = "api.twilio.com"


def pem_key(key):
    return key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8,
                             serialization.NoEncryption())


class Authority:
    """The test CA in --dir (made on first start) and one server certificate per host, made when asked."""

    def __init__(self, folder):
        self.folder = folder
        self.lock = threading.Lock()
        self.contexts = {}
        cert_path, key_path = os.path.join(folder, "ca.pem"), os.path.join(folder, "ca.key")
        if os.path.exists(cert_path) and os.path.exists(key_path):
            with open(key_path, "rb") as f:
                self.key = serialization.load_pem_private_key(f.read(), None)
            with open(cert_path, "rb") as f:
                self.cert = x509.load_pem_x509_certificate(f.read())
        else:
            self.key = ec.generate_private_key(ec.SECP256R1())
            name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "LansaVio outside-services test CA")])
            now = datetime.datetime.now(datetime.timezone.utc)
            self.cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name)
                         .public_key(self.key.public_key()).serial_number(x509.random_serial_number())
                         .not_valid_before(now - datetime.timedelta(days=1))
                         .not_valid_after(now + datetime.timedelta(days=365))
                         .add_extension(x509.BasicConstraints(ca=True, path_length=0), critical=True)
                         .add_extension(x509.KeyUsage(False, False, False, False, False, True, True, False, False),
                                        critical=True)
                         .add_extension(x509.SubjectKeyIdentifier.from_public_key(self.key.public_key()), False)
                         .sign(self.key, hashes.SHA256()))
            with open(key_path, "wb") as f:
                f.write(pem_key(self.key))
            with open(cert_path, "wb") as f:
                f.write(self.cert.public_bytes(serialization.Encoding.PEM))
        self.leaf_key = ec.generate_private_key(ec.SECP256R1())
        cert, key = self.leaf(["localhost", "127.0.0.1"])
        for path, data in (("localhost.pem", cert), ("localhost.key", key)):
            with open(os.path.join(folder, path), "wb") as f:
                f.write(data)

    def leaf(self, names):
        sans = []
        for name in names:
            try:
                sans.append(x509.IPAddress(ipaddress.ip_address(name)))
            except ValueError:
                sans.append(x509.DNSName(name))
        now = datetime.datetime.now(datetime.timezone.utc)
        cert = (x509.CertificateBuilder()
                .subject_name(x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, names[0])]))
                .issuer_name(self.cert.subject).public_key(self.leaf_key.public_key())
                .serial_number(x509.random_serial_number())
                .not_valid_before(now - datetime.timedelta(hours=1))
                .not_valid_after(now + datetime.timedelta(days=30))
                .add_extension(x509.SubjectAlternativeName(sans), critical=False)
                .add_extension(x509.BasicConstraints(ca=False, path_length=None), critical=True)
                .add_extension(x509.ExtendedKeyUsage([ExtendedKeyUsageOID.SERVER_AUTH]), critical=False)
                .add_extension(x509.AuthorityKeyIdentifier.from_issuer_public_key(self.key.public_key()), False)
                .sign(self.key, hashes.SHA256()))
        return (cert.public_bytes(serialization.Encoding.PEM)
                + self.cert.public_bytes(serialization.Encoding.PEM)), pem_key(self.leaf_key)

    def context(self, host):
        with self.lock:
            if host not in self.contexts:
                cert, key = self.leaf([host])
                context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
                with tempfile.TemporaryDirectory() as scratch:
                    paths = [os.path.join(scratch, "c.pem"), os.path.join(scratch, "k.pem")]
                    for path, data in zip(paths, (cert, key)):
                        with open(path, "wb") as f:
                            f.write(data)
                    context.load_cert_chain(*paths)
                self.contexts[host] = context
            return self.contexts[host]


class Inside(BaseHTTPRequestHandler):
    """One request inside the TLS tunnel to self.host."""

    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def answer(self, status, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)
        with self.server.lock:
            with open(os.path.join(self.server.args.dir, "requests.log"), "a") as f:
                f.write(f"{self.host} {self.command} {self.path} {status}\n")

    def do_GET(self):
        if self.host == TWILIO:
            return self.twilio()
        if self.server.args.lists:
            root = os.path.realpath(os.path.join(self.server.args.lists, self.host))
            path = os.path.realpath(os.path.join(root, urllib.parse.urlsplit(self.path).path.lstrip("/")))
            if path.startswith(root + os.sep) and os.path.isfile(path):
                with open(path, "rb") as f:
                    return self.answer(200, f.read(), "text/plain; charset=utf-8")
        self.answer(404, {"message": "not found"})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.form = urllib.parse.parse_qs(self.rfile.read(length).decode(), keep_blank_values=True)
        if self.host == TWILIO:
            return self.twilio()
        self.answer(404, {"message": "not found"})

    def twilio(self):
        parts = urllib.parse.urlsplit(self.path).path.split("/")
        if len(parts) != 5 or parts[1] != "2010-04-01" or parts[2] != "Accounts" or parts[4] != "Messages.json":
            return self.answer(404, {"code": 20404, "message": "The requested resource was not found", "status": 404})
        with open(self.server.args.twilio_credentials, encoding="utf-8") as f:
            account = json.load(f)
        wanted = "Basic " + base64.b64encode(f"{account['account_sid']}:{account['auth_token']}".encode()).decode()
        if parts[3] != account["account_sid"] or self.headers.get("Authorization") != wanted:
            return self.answer(401, {"code": 20003, "message": "Authenticate", "status": 401})
        store = os.path.join(self.server.args.dir, "twilio-messages.jsonl")
        if self.command == "GET":
            with self.server.lock:
                lines = open(store, encoding="utf-8").read().splitlines() if os.path.exists(store) else []
            return self.answer(200, {"messages": [json.loads(line) for line in lines]})
        fields = {name: self.form.get(name, [""])[0] for name in ("To", "From", "Body")}
        refusal = (
            (21604, "A 'To' phone number is required.") if not fields["To"] else
            (21603, "A 'From' phone number is required.") if not fields["From"] else
            (21602, "Message body is required.") if not fields["Body"] else
            (21211, f"Invalid 'To' Phone Number: {fields['To']}") if not fields["To"].startswith("+") else
            (21606, "The From phone number is not a valid, SMS-capable inbound phone number for your account.")
            if fields["From"] != account["from"] else
            (21610, "Attempt to send to unsubscribed recipient") if fields["To"] in self.server.args.stopped else None)
        if refusal:
            return self.answer(400, {"code": refusal[0], "message": refusal[1], "status": 400})
        message = {"sid": "SM" + secrets.token_hex(16), "account_sid": parts[3], "to": fields["To"],
                   "from": fields["From"], "body": fields["Body"], "status": "queued", "api_version": "2010-04-01",
                   "date_created": datetime.datetime.now(datetime.timezone.utc).strftime("%a, %d %b %Y %H:%M:%S +0000")}
        with self.server.lock:
            with open(store, "a", encoding="utf-8") as f:
                f.write(json.dumps(message) + "\n")
        self.answer(201, message)


class Proxy(socketserver.StreamRequestHandler):
    """The proxy side: CONNECT host:port, then TLS as that host with a certificate from the test CA."""

    def handle(self):
        request = self.rfile.readline(65537).decode("latin-1").split()
        while self.rfile.readline(65537) not in (b"\r\n", b"\n", b""):
            pass
        if len(request) != 3 or request[0] != "CONNECT":
            self.wfile.write(b"HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n")
            return
        host = request[1].rsplit(":", 1)[0].strip("[]").lower()
        self.wfile.write(b"HTTP/1.1 200 Connection established\r\n\r\n")
        self.wfile.flush()
        try:
            tunnel = self.server.authority.context(host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            return
        inside = type("Bound", (Inside,), {"host": host})
        try:
            inside(tunnel, self.client_address, self.server)
        except (ssl.SSLError, OSError):
            pass


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    parser = argparse.ArgumentParser(description="HTTPS stand-in for Twilio and the public threat lists")
    parser.add_argument("--dir", required=True, help="the CA, certificates, stored messages and request log")
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--lists", help="folder with <host>/<path> files to serve")
    parser.add_argument("--twilio-credentials", help="the agent's Twilio credentials file")
    parser.add_argument("--stopped", action="append", default=[], help="a number that has opted out (21610)")
    args = parser.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    server = Server(("127.0.0.1", args.port), Proxy)
    server.args, server.lock, server.authority = args, threading.Lock(), Authority(args.dir)
    print(f"outside-https: listening on 127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
