"""Stand-in for the update server of 002_Updater (the address in MILALIN_UPDATE_URL).

Writes ROOT/win-x64/files.json (each file's path under win-x64/, with '/' separators, and the
lowercase hex MD5 of its content, as the Updater's GetFilesToUpdate compares them), then serves
ROOT over HTTP on 127.0.0.1 with Python's http.server; each request goes to stderr (the journal).
--extra NAME lists NAME in files.json without a file behind it: a file the server lacks, or
with a path that leaves the folder (../x), one the Updater must refuse.

    python3 stubs/updates/server.py ROOT PORT [--extra NAME]...
"""
import argparse
import functools
import hashlib
import http.server
import json
import os

parser = argparse.ArgumentParser()
parser.add_argument("root")
parser.add_argument("port", type=int)
parser.add_argument("--extra", action="append", default=[])
args = parser.parse_args()

folder = os.path.join(args.root, "win-x64")
files = {}
for top, _, names in os.walk(folder):
    for name in names:
        path = os.path.join(top, name)
        key = os.path.relpath(path, folder).replace(os.sep, "/")
        if key != "files.json":
            with open(path, "rb") as f:
                files[key] = hashlib.md5(f.read()).hexdigest()
for name in args.extra:
    files[name] = hashlib.md5(name.encode()).hexdigest()
with open(os.path.join(folder, "files.json"), "w") as f:
    json.dump(files, f, indent=1, sort_keys=True)

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.root)
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
print("serving %s on 127.0.0.1:%d: %d files" % (args.root, args.port, len(files)), flush=True)
server.serve_forever()
