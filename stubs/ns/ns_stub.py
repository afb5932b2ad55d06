#!/usr/bin/env python3
"""Stand-in for a CDN origin storage service with the NetStorage HTTP API, for local runs and tests only (the ns://
scheme of Solid.Common.Uris.UriNS). It is NOT the real service: one key, files kept in a folder, HTTP on 127.0.0.1.

    python3 stubs/ns/ns_stub.py --dir <folder> --port N --key-name <name> --key <secret>

Files live in <folder>/<cpcode>/<path>. It writes <folder>/ready once it listens. Every request must carry
  X-Akamai-ACS-Action:    version=1&action=<action>[&...]
  X-Akamai-ACS-Auth-Data: 5, 0.0.0.0, 0.0.0.0, <unix time>, <unique id>, <key name>
  X-Akamai-ACS-Auth-Sign: base64(HMAC-SHA256(key, auth-data + url path + "\\nx-akamai-acs-action:" + action + "\\n"))
else it answers 403 (also for a wrong key name or a time more than 5 minutes off). Actions:
  GET  stat      <stat directory=..><file type="file|dir" name= size= mtime=/></stat>, 404 if missing
  GET  download  the file's bytes
  GET  list      the files under the tree in name order, names from the cpcode on, from the path up to "end"
                 (exclusive); max_entries per answer, then <resume start="next name"/> (the path of the next call)
  PUT  upload    stores the body (folders are made as needed)
  POST delete    removes a file;  POST rmdir  removes an empty folder (409 if not empty)
"""
import argparse, base64, hashlib, hmac, os, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import quoteattr

args = None


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *a):
        print(fmt % a, flush=True)

    def answer(self, code, body=b"", ctype="text/xml"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def authorized(self, action):
        data = self.headers.get("X-Akamai-ACS-Auth-Data", "")
        fields = [f.strip() for f in data.split(",")]
        if len(fields) != 6 or fields[0] != "5" or fields[5] != args.key_name:
            return False
        if not fields[3].isdigit() or abs(time.time() - int(fields[3])) > 300:
            return False
        path = urllib.parse.urlsplit(self.path).path
        message = f"{data}{path}\nx-akamai-acs-action:{action}\n".encode()
        sign = base64.b64encode(hmac.new(args.key.encode(), message, hashlib.sha256).digest()).decode()
        return hmac.compare_digest(sign, self.headers.get("X-Akamai-ACS-Auth-Sign", ""))

    def handle_any(self):
        action_header = self.headers.get("X-Akamai-ACS-Action", "")
        if not self.authorized(action_header):
            return self.answer(403, b"<error>forbidden</error>")
        params = dict(urllib.parse.parse_qsl(action_header))
        action = params.get("action", "")
        name = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path).strip("/")
        full = os.path.realpath(os.path.join(args.dir, name))
        if (full + "/").find(args.dir + "/") != 0 or params.get("version") != "1":
            return self.answer(400, b"<error>bad request</error>")
        method = {"stat": "GET", "download": "GET", "list": "GET", "upload": "PUT", "delete": "POST", "rmdir": "POST"}.get(action)
        if method != self.command:
            return self.answer(400, b"<error>bad action</error>")

        if action == "upload":
            body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
            if os.path.isdir(full):
                return self.answer(409, b"<error>is a directory</error>")
            os.makedirs(os.path.dirname(full), exist_ok=True)
            with open(full, "wb") as f:
                f.write(body)
            return self.answer(200, b"<ok/>")
        if action == "list":
            cpcode = name.split("/")[0]
            names = []
            for root, _, files in os.walk(os.path.join(args.dir, cpcode)):
                names += [os.path.relpath(os.path.join(root, f), args.dir) for f in files]
            end = params.get("end")
            names = sorted(n for n in names if n >= name and (end is None or n < end))
            if not names and not os.path.exists(full):
                return self.answer(404, b"<error>not found</error>")
            count = int(params.get("max_entries", "0")) or len(names)
            xml = "<list>" + "".join(self.file_xml(n, n) for n in names[:count])
            if len(names) > count:
                xml += f"<resume start={quoteattr(names[count])}/>"
            return self.answer(200, (xml + "</list>").encode())
        if not os.path.exists(full):
            return self.answer(404, b"<error>not found</error>")
        if action == "stat":
            xml = f"<stat directory={quoteattr('/' + os.path.dirname(name))}>{self.file_xml(name, os.path.basename(name))}</stat>"
            return self.answer(200, xml.encode())
        if action == "download":
            if os.path.isdir(full):
                return self.answer(400, b"<error>is a directory</error>")
            with open(full, "rb") as f:
                return self.answer(200, f.read(), "application/octet-stream")
        if action == "delete":
            if os.path.isdir(full):
                return self.answer(400, b"<error>is a directory</error>")
            os.remove(full)
            return self.answer(200, b"<ok/>")
        if action == "rmdir":
            if not os.path.isdir(full):
                return self.answer(400, b"<error>not a directory</error>")
            if os.listdir(full):
                return self.answer(409, b"<error>directory not empty</error>")
            os.rmdir(full)
            return self.answer(200, b"<ok/>")
        return self.answer(400, b"<error>unknown action</error>")

    def file_xml(self, name, shown):
        full = os.path.join(args.dir, name)
        kind = "dir" if os.path.isdir(full) else "file"
        size = "" if kind == "dir" else f" size=\"{os.path.getsize(full)}\""
        return f"<file type=\"{kind}\" name={quoteattr(shown)}{size} mtime=\"{int(os.path.getmtime(full))}\"/>"

    do_GET = do_PUT = do_POST = handle_any


def main():
    global args
    parser = argparse.ArgumentParser(description="NetStorage HTTP API stand-in (local tests only)")
    parser.add_argument("--dir", required=True)
    parser.add_argument("--port", type=int, default=8090)
    parser.add_argument("--key-name", required=True)
    parser.add_argument("--key", required=True)
    args = parser.parse_args()
    args.dir = os.path.realpath(args.dir)
    os.makedirs(args.dir, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    with open(os.path.join(args.dir, "ready"), "w") as f:
        f.write(f"port={args.port}\n")
    print(f"ns stub: http 127.0.0.1:{args.port}, dir {args.dir}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
