#!/usr/bin/env python3
"""Stand-in for the update server: static files over HTTP on 127.0.0.1:8765 (python3's http.server).
Builds the stand-in game (stubs/Mage) into stubs/www with a zip package holding it and a manifest.json
whose SHA-256 values are computed from those files, then serves that folder.
Usage: python3 stubs/update_server.py [exe|package]"""
import functools, hashlib, http.server, json, os, subprocess, sys, zipfile

here = os.path.dirname(os.path.abspath(__file__))
www = os.path.join(here, "www")
base = "http://127.0.0.1:8765/"
subprocess.run(["dotnet", "build", os.path.join(here, "Mage"), "-o", os.path.join(here, "bin")], check=True)
os.makedirs(www, exist_ok=True)
with open(os.path.join(here, "bin", "Mage.exe"), "rb") as f:
    exe = f.read()
with open(os.path.join(www, "Mage.exe"), "wb") as f:
    f.write(exe)
with zipfile.ZipFile(os.path.join(www, "Mage.zip"), "w") as z:
    z.writestr("Mage.exe", exe)
with open(os.path.join(www, "Mage.zip"), "rb") as f:
    package = f.read()

manifest = {"version": "1.0.1", "notes": "스탠드인 업데이트 서버의 테스트 빌드입니다.",
            "exeSha256": hashlib.sha256(exe).hexdigest()}
if sys.argv[1:] == ["package"]:
    manifest.update(packageUrl=base + "Mage.zip", packageSha256=hashlib.sha256(package).hexdigest(), packageType="zip")
else:
    manifest["exeUrl"] = base + "Mage.exe"
with open(os.path.join(www, "manifest.json"), "w", encoding="utf-8") as f:
    json.dump(manifest, f, ensure_ascii=False, indent=2)

print("serving " + base + "manifest.json", flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=www)
http.server.ThreadingHTTPServer(("127.0.0.1", 8765), handler).serve_forever()
