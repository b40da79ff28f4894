#!/usr/bin/env python3
"""Stand-in for NeonCursor's release server.

  server.py publish BUILD SITE   writes into SITE a release one build newer than BUILD/build.json:
                                 downloads/NeonCursor-Windows-<version>.zip (the portable payload under NeonCursor/),
                                 downloads/NeonCursor-Windows-<version>.msi (a placeholder: no Windows installer
                                 can be built here) and release.json (version, count, commit, each download's
                                 path, bytes and sha256).
  server.py serve BUILD SITE     serves SITE over HTTP on 127.0.0.1 at the port of the UpdateServer setting
                                 in BUILD/NeonCursor.exe.config.

A release's version x.y.z agrees with its build count when z is the count divided by 30 (whole number).
"""
import functools, hashlib, http.server, json, os, sys, urllib.parse, zipfile
import xml.etree.ElementTree as ElementTree


def publish(build, site):
    with open(os.path.join(build, "build.json"), encoding="utf-8-sig") as f:
        current = json.load(f)
    count = current["count"] + 1
    major, minor = current["version"].split(".")[:2]
    version = "%s.%s.%d" % (major, minor, count // 30)
    release = {"version": version, "count": count, "commit": hashlib.sha1(("%s-%d" % (version, count)).encode()).hexdigest()}
    cursors = sorted(os.listdir(os.path.join(build, "Assets", "cursors")))
    names = ["Assets/cursors/" + name for name in cursors] + ["NeonCursor.exe.config", "NeonCursor.exe"]
    os.makedirs(os.path.join(site, "downloads"), exist_ok=True)
    base = "downloads/NeonCursor-Windows-" + version
    with zipfile.ZipFile(os.path.join(site, base + ".zip"), "w", zipfile.ZIP_DEFLATED) as archive:
        archive.writestr("NeonCursor/build.json", json.dumps(release))
        for name in names:
            archive.write(os.path.join(build, name), "NeonCursor/" + name)
    with open(os.path.join(site, base + ".msi"), "wb") as f:
        f.write(b"Placeholder for the Windows installer, which cannot be built here.\n")
    release["downloads"] = {}
    for kind, path in (("windows", base + ".zip"), ("windowsInstaller", base + ".msi")):
        with open(os.path.join(site, path), "rb") as f:
            data = f.read()
        release["downloads"][kind] = {"path": path, "bytes": len(data), "sha256": hashlib.sha256(data).hexdigest()}
    with open(os.path.join(site, "release.json"), "w", encoding="utf-8") as f:
        json.dump(release, f)
    print("published v%s build %d in %s" % (version, count, site))


def serve(build, site):
    config = ElementTree.parse(os.path.join(build, "NeonCursor.exe.config"))
    address = urllib.parse.urlparse(config.find("appSettings/add[@key='UpdateServer']").get("value"))
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=site)
    print("serving %s on %s:%d" % (site, address.hostname, address.port), flush=True)
    http.server.ThreadingHTTPServer((address.hostname, address.port), handler).serve_forever()


if __name__ == "__main__":
    if len(sys.argv) != 4 or sys.argv[1] not in ("publish", "serve"):
        sys.exit("usage: server.py publish|serve BUILD SITE")
    {"publish": publish, "serve": serve}[sys.argv[1]](sys.argv[2], sys.argv[3])
