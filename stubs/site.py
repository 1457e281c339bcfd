#!/usr/bin/env python3
"""Stand-in for the game's web site (the real one can't be had here).

Serves, on 127.0.0.1, the JSON calls that the launcher makes: config, news, accounts and
tokens (in memory), launch codes, the release manifest and its blobs built from a folder,
peers, and the client logs it is sent. A second copy with another --port and the same
--release acts as a peer: another player's launcher serving the same blobs.
"""
import argparse
import gzip
import hashlib
import json
import os
import secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

PACK_LIMIT = 64 * 1024


def sha(data):
    return hashlib.sha256(data).hexdigest()


def build_release(opts):
    """The manifest and the blobs it names, from every file under --release."""
    files, blobs, pack = [], {}, bytearray()
    for top, dirs, names in os.walk(opts.release):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(top, name)
            rel = os.path.relpath(full, opts.release).replace(os.sep, "/")
            with open(full, "rb") as f:
                data = f.read()
            entry = {"path": rel, "size": len(data), "sha256": sha(data)}
            stored = gzip.compress(data, mtime=0)
            if len(stored) < len(data):
                entry["csize"] = len(stored)
            else:
                stored = data
            entry["blob"] = sha(stored)
            blobs[entry["blob"]] = stored
            if len(data) < PACK_LIMIT:
                entry["pack"], entry["off"] = 0, len(pack)
                pack += stored
            if rel in opts.keep:
                entry["keep"] = True
            files.append(entry)
    packs = []
    if pack:
        packs.append({"blob": sha(bytes(pack)), "size": len(pack)})
        blobs[packs[0]["blob"]] = bytes(pack)
    manifest = {"version": opts.version, "mode": opts.mode, "exe": "Binaries/Nurien.exe",
                "notes": opts.notes, "files": files, "packs": packs, "delete": opts.delete}
    return manifest, blobs


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, ctype="application/json", headers=()):
        data = body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def fail(self, status, text):
        self.send(status, {"error": text})

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def who(self):
        """The login behind the Bearer token, or None after a 401 was sent."""
        auth = self.headers.get("Authorization") or ""
        login = self.server.tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
        if login is None:
            self.fail(401, "Войдите в аккаунт")
        return login

    def new_token(self, login):
        token = secrets.token_hex(16)
        self.server.tokens[token] = login
        return {"token": token, "login": login}

    def do_GET(self):
        url = urlsplit(self.path)
        opts, path = self.server.opts, url.path
        if path == "/api/config":
            cfg = {"online": not opts.offline,
                   "release": {"version": opts.version, "notes": opts.notes} if opts.release else None}
            if opts.launcher:
                with open(opts.launcher, "rb") as f:
                    cfg["launcher"] = {"sha256": sha(f.read())}
            self.send(200, cfg)
        elif path == "/api/news":
            news = []
            if opts.news:
                with open(opts.news, encoding="utf-8") as f:
                    news = json.load(f)
            self.send(200, {"news": news})
        elif path == "/api/me":
            login = self.who()
            if login is not None:
                self.send(200, {"login": login, "character": None})
        elif path == "/api/manifest":
            if self.server.manifest is None:
                self.fail(404, "Выпуск игры не опубликован")
            else:
                self.send(200, self.server.manifest)
        elif path.startswith("/api/blob/"):
            self.blob(path[len("/api/blob/"):])
        elif path == "/api/peers":
            seed = parse_qs(url.query).get("seed", [""])[0]
            self.send(200, {"peers": [p for p in opts.peer if p != seed]})
        else:
            self.fail(404, "Не найдено")

    def blob(self, name):
        data = self.server.blobs.get(name)
        if data is None:
            return self.fail(404, "Нет такого файла")
        rng = self.headers.get("Range") or ""
        if not rng.startswith("bytes="):
            return self.send(200, data, "application/octet-stream")
        start = int(rng[6:].split("-")[0])
        if start >= len(data):
            return self.send(416, b"", "application/octet-stream",
                             [("Content-Range", "bytes */%d" % len(data))])
        self.send(206, data[start:], "application/octet-stream",
                  [("Content-Range", "bytes %d-%d/%d" % (start, len(data) - 1, len(data)))])

    def do_POST(self):
        path, raw = urlsplit(self.path).path, self.body()
        accounts = self.server.accounts
        if path in ("/api/register", "/api/login"):
            req = json.loads(raw or b"{}")
            login, password = (req.get("login") or "").strip(), req.get("password") or ""
            if not login or not password:
                self.fail(400, "Введите логин и пароль")
            elif path == "/api/register" and login in accounts:
                self.fail(409, "Такой логин уже занят")
            elif path == "/api/register":
                accounts[login] = password
                self.send(200, self.new_token(login))
            elif accounts.get(login) != password:
                self.fail(401, "Неверный логин или пароль")
            else:
                self.send(200, self.new_token(login))
            return
        login = self.who()
        if login is None:
            return
        if path == "/api/logout":
            self.server.tokens.pop(self.headers["Authorization"][7:], None)
            self.send(200, {})
        elif path == "/api/launch":
            self.send(200, {"brand": "VALOFE", "code": secrets.token_hex(8), "login": login,
                            "game_host": self.server.opts.game_host})
        elif path == "/api/clientlog":
            name = os.path.basename(self.headers.get("X-Log-Name") or "Launch.log")
            dest = self.store(login, name, gzip.decompress(raw))
            mtime = int(self.headers.get("X-Log-Mtime") or 0)
            if dest and mtime:
                os.utime(dest, (mtime, mtime))
            self.send(200, {})
        elif path == "/api/clientlogreport":
            self.store(login, "report.json", raw)
            self.send(200, {})
        else:
            self.fail(404, "Не найдено")

    def store(self, login, name, data):
        if not self.server.opts.logs:
            return None
        folder = os.path.join(self.server.opts.logs, os.path.basename(login))
        os.makedirs(folder, exist_ok=True)
        dest = os.path.join(folder, name)
        with open(dest, "wb") as f:
            f.write(data)
        return dest


def main():
    p = argparse.ArgumentParser(description="Stand-in for the game's web site")
    p.add_argument("--port", type=int, default=8080)
    p.add_argument("--release")
    p.add_argument("--version", default="1.0")
    p.add_argument("--mode", default="full")
    p.add_argument("--notes", default="")
    p.add_argument("--news")
    p.add_argument("--launcher")
    p.add_argument("--peer", action="append", default=[])
    p.add_argument("--keep", action="append", default=[])
    p.add_argument("--delete", action="append", default=[])
    p.add_argument("--game-host", default="127.0.0.1")
    p.add_argument("--offline", action="store_true")
    p.add_argument("--logs")
    opts = p.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", opts.port), Handler)
    server.opts, server.accounts, server.tokens = opts, {}, {}
    server.manifest, server.blobs = build_release(opts) if opts.release else (None, {})
    print("site on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
