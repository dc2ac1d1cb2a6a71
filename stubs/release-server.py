#!/usr/bin/env python3
"""Stand-in for the release server that Updates reads. It serves on 127.0.0.1 a listing built from
the package files in a folder (GET /releases, newest first) and the files themselves (GET /files/NAME).
A file NAME-TAG.zip is release TAG; NAME-TAG-draft.zip is a draft. Updates reads the listing's
address from RB3DX_UPDATES_URL, e.g. http://127.0.0.1:8765/releases.

    release-server.py FOLDER PORT                 serve the folder
    release-server.py package APP TAG FOLDER      write FOLDER/RockBand3DeluxeLauncher-TAG.zip from
                                                  the launcher's own files in APP, with its manifest
"""
import hashlib, http.server, json, os, re, sys, zipfile

FILES = ["RockBand3DeluxeLauncher.exe", "RockBand3DeluxeLauncher.exe.config", "game-files.json"]


def sha256(path):
    with open(path, "rb") as handle:
        return hashlib.sha256(handle.read()).hexdigest()


def version(tag):
    core, _, pre = tag.lstrip("vV").partition("-")
    return [int(part) for part in core.split(".")], not pre, pre


def listing(folder, address):
    releases = []
    for name in os.listdir(folder):
        match = re.match(r".*?-(v?\d.*?)(-draft)?\.zip$", name)
        if match:
            path = os.path.join(folder, name)
            releases.append({"tag_name": match.group(1), "draft": bool(match.group(2)), "assets": [{
                "name": name, "browser_download_url": address + "/files/" + name,
                "digest": "sha256:" + sha256(path), "size": os.path.getsize(path)}]})
    return sorted(releases, key=lambda release: version(release["tag_name"]), reverse=True)


def serve(folder, port):
    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            name = self.path[len("/files/"):]
            if self.path == "/releases":
                body = json.dumps(listing(folder, "http://127.0.0.1:%d" % port)).encode()
            elif self.path.startswith("/files/") and "/" not in name and os.path.isfile(os.path.join(folder, name)):
                with open(os.path.join(folder, name), "rb") as handle:
                    body = handle.read()
            else:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


def package(app, tag, folder):
    os.makedirs(folder, exist_ok=True)
    files = [name for name in FILES if os.path.isfile(os.path.join(app, name))]
    manifest = {"Version": tag, "Files": [{"Path": name, "Sha256": sha256(os.path.join(app, name))} for name in files]}
    with zipfile.ZipFile(os.path.join(folder, "RockBand3DeluxeLauncher-%s.zip" % tag), "w", zipfile.ZIP_DEFLATED) as archive:
        for name in files:
            archive.write(os.path.join(app, name), name)
        archive.writestr("application-manifest.json", json.dumps(manifest))


if __name__ == "__main__":
    if sys.argv[1] == "package":
        package(*sys.argv[2:5])
    else:
        serve(sys.argv[1], int(sys.argv[2]))
