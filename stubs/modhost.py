#!/usr/bin/env python3
"""Stand-in for the server's mod host. Usage: modhost.py DIR [PORT]

Writes DIR/manifest.json for the files in DIR (the one .zip at DIR's top is the BepInEx runtime,
every other file a mod file), then serves DIR over HTTP on 127.0.0.1 (default port 8080). Hashes
and sizes are computed from the files each time it starts."""
import functools
import hashlib
import http.server
import json
import os
import sys
from datetime import datetime, timezone


def entry(root, path):
    with open(os.path.join(root, path), "rb") as f:
        data = f.read()
    return {"sha256": hashlib.sha256(data).hexdigest(), "size": len(data)}


def manifest(root):
    zips = sorted(n for n in os.listdir(root) if n.endswith(".zip") and os.path.isfile(os.path.join(root, n)))
    if len(zips) > 1:
        sys.exit(f"more than one runtime zip in {root}: {', '.join(zips)}")
    files = []
    for d, _, names in os.walk(root):
        for n in names:
            rel = os.path.relpath(os.path.join(d, n), root).replace(os.sep, "/")
            if rel != "manifest.json" and rel not in zips:
                files.append({"path": rel, **entry(root, rel)})
    return {
        "generated": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
        "bepinex": {"file": zips[0], **entry(root, zips[0])} if zips else None,
        "files": sorted(files, key=lambda f: f["path"]),
    }


if __name__ == "__main__":
    if len(sys.argv) not in (2, 3):
        sys.exit(__doc__)
    root = sys.argv[1]
    port = int(sys.argv[2]) if len(sys.argv) == 3 else 8080
    m = manifest(root)
    with open(os.path.join(root, "manifest.json"), "w") as f:
        json.dump(m, f, indent=2)
    print(f"manifest: {len(m['files'])} files, runtime {m['bepinex'] and m['bepinex']['file']}")
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
    print(f"serving {root} at http://127.0.0.1:{port}/manifest.json")
    http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
