#!/usr/bin/env python3
"""Local stand-in for the notes service that WindowPin's ApiBase names, for development and tests.

The real service cannot be had; this answers the same four calls NewsService makes, from a data
folder a person publishes into, and nothing else (no canned answers):

  GET  /v1/feed?lang=..&ver=..&os=win   -> DIR/feed.json as published; {"Items": []} if absent
  GET  /v1/version?channel=stable&os=win -> DIR/version.json; 404 if absent. When it names a
       Filename (or LiteFilename) present in DIR/files/, Url, SizeBytes and Sha256 (or the Lite*
       ones) are filled in from the real file. A Notes object ({"en": ".."}) is sent as the JSON
       string the client's VersionInfo.Notes expects.
  GET  /files/<name>                     -> DIR/files/<name> (the update download)
  POST /v1/events, /v1/app-event         -> body appended to DIR/events.jsonl as one line:
       {"path": .., "received": <UTC ISO time>, "body": <JSON received>}

Usage: python3 stubs/api/server.py --port 8787 --data DIR   (listens on 127.0.0.1 only)
Point the program at it with "ApiBase": "http://127.0.0.1:8787" in settings.json.
Standard library only.
"""
import argparse, hashlib, json, os, sys, threading
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

LOCK = threading.Lock()


def take(d, key):
    """Remove `key` from dict d, matching any casing as the client does; return its value."""
    val = None
    for k in [k for k in d if k.lower() == key.lower()]:
        val = d.pop(k)
    return val


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # answers "Expect: 100-continue" on the client's POSTs
    data = "."

    def send(self, code, body=b"", ctype="application/json; charset=utf-8"):
        if isinstance(body, (dict, list)):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def published(self, name):
        """The JSON a person published as DIR/name, or None when there is none."""
        path = os.path.join(self.data, name)
        if not os.path.isfile(path):
            return None
        with open(path, encoding="utf-8-sig") as f:
            return json.load(f)

    def do_GET(self):
        path = urlsplit(self.path).path
        try:
            if path == "/v1/feed":
                feed = self.published("feed.json")
                return self.send(200, feed if feed is not None else {"Items": []})
            if path == "/v1/version":
                v = self.published("version.json")
                return self.send(404, {"error": "no version.json published"}) if v is None else self.send(200, self.fill(v))
            if path.startswith("/files/"):
                return self.file(unquote(path[len("/files/"):]))
        except (ValueError, OSError) as e:  # unreadable or invalid JSON as published
            return self.send(500, {"error": str(e)})
        self.send(404, {"error": "not found"})

    do_HEAD = do_GET

    def fill(self, v):
        """Fill in the update file's real Url, SizeBytes and Sha256 (and the Lite ones)."""
        base = "http://" + (self.headers.get("Host") or "%s:%d" % self.server.server_address[:2])
        for p in ("", "Lite"):
            name = next((v[k] for k in v if k.lower() == (p + "filename").lower()), "") or ""
            full = os.path.join(self.data, "files", name)
            if not name or name != os.path.basename(name) or not os.path.isfile(full):
                if name:
                    self.log_message("version.json names %s %r, not found in files/", p + "Filename", name)
                continue
            sha = hashlib.sha256()
            with open(full, "rb") as f:
                for chunk in iter(lambda: f.read(1 << 16), b""):
                    sha.update(chunk)
            for key in ("Url", "SizeBytes", "Sha256"):
                take(v, p + key)
            v[p + "Url"] = base + "/files/" + quote(name)
            v[p + "SizeBytes"] = os.path.getsize(full)
            v[p + "Sha256"] = sha.hexdigest()
        notes = take(v, "Notes")
        if notes is not None:
            v["Notes"] = notes if isinstance(notes, str) else json.dumps(notes, ensure_ascii=False)
        return v

    def file(self, name):
        full = os.path.join(self.data, "files", name)
        if not name or name != os.path.basename(name) or name.startswith(".") or not os.path.isfile(full):
            return self.send(404, {"error": "no such file"})
        with open(full, "rb") as f:
            self.send(200, f.read(), "application/octet-stream")

    def do_POST(self):
        path = urlsplit(self.path).path
        if path not in ("/v1/events", "/v1/app-event"):
            return self.send(404, {"error": "not found"})
        if "Content-Length" not in self.headers:
            return self.send(411, {"error": "Content-Length required"})
        raw = self.rfile.read(int(self.headers["Content-Length"]))
        try:
            body = json.loads(raw.decode("utf-8-sig"))
        except ValueError as e:
            return self.send(400, {"error": "body is not JSON: %s" % e})
        line = {"path": path, "received": datetime.now(timezone.utc).isoformat(timespec="seconds"), "body": body}
        with LOCK, open(os.path.join(self.data, "events.jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps(line, ensure_ascii=False) + "\n")
        self.send(200, {"ok": True})


def main():
    ap = argparse.ArgumentParser(description="Local stand-in for the notes service (WindowPin ApiBase).")
    ap.add_argument("--port", type=int, default=8787)
    ap.add_argument("--data", required=True, help="data folder: feed.json, version.json, files/, events.jsonl")
    args = ap.parse_args()
    os.makedirs(os.path.join(args.data, "files"), exist_ok=True)
    Handler.data = os.path.abspath(args.data)
    srv = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("notes-service stand-in on http://127.0.0.1:%d, data %s" % (srv.server_address[1], Handler.data), file=sys.stderr, flush=True)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
