#!/usr/bin/env python3
"""Stand-in for the SBG Mods mod server, so that the launcher can be run and tested here.

It serves a data folder (see sample/):
  server.json         the server's name and readme, its packages (id, name, description, required,
                      depends, version, build, uploaded_at, changelog, history, and keep: the paths
                      of files that are kept) and, optionally, launcher: {version, file}
  packages/<id>/...   each package's files, at the paths they take in the game folder
GET /api/manifest builds manifest.json from that folder on each request; GET /blobs/<sha256>
serves the file with that hash (the launcher file too), 404 for any other.

Usage: server.py PORT [DATA_DIR]   (listens on 127.0.0.1; DATA_DIR defaults to sample/)
"""
import hashlib
import json
import os
import sys
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def sha256(path):
    with open(path, 'rb') as f:
        return hashlib.sha256(f.read()).hexdigest()


def build(data):
    """Returns the manifest and the files it names, by hash."""
    conf_path = os.path.join(data, 'server.json')
    with open(conf_path, encoding='utf-8') as f:
        conf = json.load(f)
    blobs = {}
    newest = os.path.getmtime(conf_path)
    packages = []
    for pkg in conf.get('packages', []):
        root = os.path.join(data, 'packages', pkg['id'])
        files = []
        for folder, _, names in os.walk(root):
            for name in names:
                full = os.path.join(folder, name)
                path = os.path.relpath(full, root).replace(os.sep, '/')
                digest = sha256(full)
                blobs[digest] = full
                newest = max(newest, os.path.getmtime(full))
                files.append({'path': path, 'sha256': digest, 'size': os.path.getsize(full),
                              'keep': path in pkg.get('keep', [])})
        files.sort(key=lambda f: f['path'])
        entry = {k: v for k, v in pkg.items() if k != 'keep'}
        entry['files'] = files
        # The package's hash changes whenever one of its files does.
        entry['hash'] = hashlib.sha256(''.join(
            f['path'] + ' ' + f['sha256'] + '\n' for f in files).encode('utf-8')).hexdigest()
        packages.append(entry)

    manifest = {'server': conf.get('server', ''), 'readme': conf.get('readme', ''),
                'updated_at': datetime.fromtimestamp(newest, timezone.utc).strftime('%Y-%m-%dT%H:%M:%SZ'),
                'packages': packages}
    launcher = conf.get('launcher')
    if launcher and os.path.isfile(os.path.join(data, launcher['file'])):
        full = os.path.join(data, launcher['file'])
        digest = sha256(full)
        blobs[digest] = full
        manifest['launcher'] = {'version': launcher['version'], 'sha256': digest,
                                'url': '/blobs/' + digest, 'size': os.path.getsize(full)}
    return manifest, blobs


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        manifest, blobs = build(self.server.data)
        if self.path == '/api/manifest':
            self.answer(json.dumps(manifest, ensure_ascii=False).encode('utf-8'), 'application/json; charset=utf-8')
        elif self.path.startswith('/blobs/') and self.path[len('/blobs/'):] in blobs:
            with open(blobs[self.path[len('/blobs/'):]], 'rb') as f:
                self.answer(f.read(), 'application/octet-stream')
        else:
            self.send_error(404)

    def answer(self, body, kind):
        self.send_response(200)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    server.data = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), 'sample')
    server.serve_forever()
