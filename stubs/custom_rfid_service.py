#!/usr/bin/env python3
"""Stand-in for the Custom RFID web service, which can't be had here.

HTTPS on 127.0.0.1 (port from the first argument, 8443 when none). On first start it makes a
self-signed certificate for localhost with openssl and adds it to Mono's trust store with
`cert-sync --user`. Accounts come from accounts.json beside this file; credits and issues live in
memory for the run. The API answers under any base path, e.g. https://localhost:8443/custom-rfid.
"""
import json
import os
import secrets
import ssl
import subprocess
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
CERT, KEY = os.path.join(HERE, "localhost.crt"), os.path.join(HERE, "localhost.key")
RELEASE_PATH = "/wp-content/plugins/peldevik-custom-rfid/downloads/custom-rfid-release.json"

with open(os.path.join(HERE, "accounts.json"), encoding="utf-8") as f:
    ACCOUNTS = {a["token"]: dict(a, issues={}, keys={}) for a in json.load(f)}
EPCS = set()
LOCK = threading.Lock()


class ServiceError(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def issue(account, body):
    key = str(body.get("idempotency_key") or "")
    if key in account["keys"]:
        return answer(account, account["keys"][key], True)
    number = body.get("number")
    if not isinstance(number, int) or not 1 <= number <= 16383:
        raise ServiceError(400, "Numéro invalide : il doit être compris entre 1 et 16383.")
    if account["credits"] <= 0:
        raise ServiceError(402, "Crédit insuffisant.")
    epc = secrets.token_hex(12).upper()
    while epc in EPCS:
        epc = secrets.token_hex(12).upper()
    EPCS.add(epc)
    account["credits"] -= 1
    issued = {"issue_id": uuid.uuid4().hex, "epc": epc, "number": number, "verified": False, "tid_hash": None}
    account["keys"][key] = account["issues"][issued["issue_id"]] = issued
    return answer(account, issued, False)


def answer(account, issued, reused):
    return {"issue_id": issued["issue_id"], "epc": issued["epc"], "credits": account["credits"], "reused": reused}


def verify(account, body):
    recorded = account["issues"].get(body.get("issue_id"))
    if recorded is None:
        raise ServiceError(404, "Opération inconnue pour ce compte.")
    recorded.update(tid_hash=body.get("tid_hash") or "", verified=True)
    return {"issue_id": recorded["issue_id"], "verified": True}


ROUTES = {
    ("GET", "/api/app/profile"): lambda account, body: {
        "account": account["account"], "credits": account["credits"], "active": account["active"]},
    ("POST", "/api/app/issue"): issue,
    ("POST", "/api/app/verify"): verify,
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_request("GET")

    def do_POST(self):
        self.handle_request("POST")

    def handle_request(self, method):
        path = self.path.split("?")[0]
        try:
            if method == "GET" and path == RELEASE_PATH:
                with open(os.path.join(HERE, "custom-rfid-release.json"), encoding="utf-8") as f:
                    return self.answer(200, json.load(f))
            route = next((r for (m, suffix), r in ROUTES.items() if m == method and path.endswith(suffix)), None)
            if route is None:
                raise ServiceError(404, "Adresse inconnue.")
            length = int(self.headers.get("Content-Length") or 0)
            body = json.loads(self.rfile.read(length) or b"{}") if length else {}
            auth = self.headers.get("Authorization") or ""
            token = auth[7:].strip() if auth.startswith("Bearer ") else self.headers.get("X-PELDEVIK-Token")
            with LOCK:
                account = ACCOUNTS.get(token or "")
                if account is None:
                    raise ServiceError(401, "Token manquant ou inconnu.")
                if not account["active"]:
                    raise ServiceError(403, "Ce compte est désactivé.")
                self.answer(200, route(account, body))
        except ServiceError as error:
            self.answer(error.status, {"error": str(error)})
        except ValueError:
            self.answer(400, {"error": "Requête invalide."})

    def answer(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8443
    if not os.path.exists(CERT):
        # Mono's store files a certificate under the hash of its subject, so each one made gets a name of its own:
        # a localhost certificate from another checkout would otherwise take its place.
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-keyout", KEY, "-out", CERT, "-subj", "/O=Custom RFID stand-in %s/CN=localhost" % uuid.uuid4().hex,
                        "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1"], check=True)
        subprocess.run(["cert-sync", "--user", CERT], check=True)
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Service Custom RFID (stand-in) : https://localhost:%d/custom-rfid" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
