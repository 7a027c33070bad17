"""Stand-in for the release site (Remote.Site), for local runs and tests.

    python3 stubs/release_server.py <folder> <port>

Serves on 127.0.0.1:<port>. GET /api/release/<rel> (segments URL-decoded) answers with the file
<folder>/<rel>, or 404. GET /api/release/latest.txt answers with a manifest computed from the
folder on each request, in the format Manifest.Parse reads:
  - version, date and note lines copied from <folder>/header.txt ("version<TAB>1.2" and so on);
  - a "file<TAB>sha256<TAB>size<TAB>rel" line for every file under <folder>, rel with backslashes,
    except header.txt and the base/ subfolder;
  - a "base<TAB>sha256<TAB>size<TAB>rel" line for every file under <folder>/base/, rel taken
    relative to base/ (a rel not found in <folder> is served from base/<rel>).
"""
import hashlib
import os
import sys
import urllib.parse
from http.server import HTTPServer, BaseHTTPRequestHandler

ROOT = os.path.abspath(sys.argv[1])
PREFIX = "/api/release/"


def entries(folder, kind):
    lines = []
    for dirpath, dirnames, filenames in os.walk(folder):
        dirnames.sort()
        for name in sorted(filenames):
            path = os.path.join(dirpath, name)
            rel = os.path.relpath(path, folder).replace(os.sep, "\\")
            if kind == "file" and (rel == "header.txt" or rel.startswith("base\\")):
                continue
            with open(path, "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            lines.append("\t".join([kind, sha, str(os.path.getsize(path)), rel]))
    return lines


def manifest():
    header = os.path.join(ROOT, "header.txt")
    lines = []
    if os.path.isfile(header):
        with open(header, encoding="utf-8") as f:
            lines = [l.rstrip("\r\n") for l in f if l.strip()]
    lines += entries(ROOT, "file")
    if os.path.isdir(os.path.join(ROOT, "base")):
        lines += entries(os.path.join(ROOT, "base"), "base")
    return ("\n".join(lines) + "\n").encode("utf-8")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        body = None
        if path == PREFIX + "latest.txt":
            body = manifest()
        elif path.startswith(PREFIX):
            parts = [urllib.parse.unquote(p) for p in path[len(PREFIX):].split("/")]
            if not any(p in ("", ".", "..") for p in parts):
                for full in (os.path.join(ROOT, *parts), os.path.join(ROOT, "base", *parts)):
                    if body is None and os.path.isfile(full):
                        with open(full, "rb") as f:
                            body = f.read()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
