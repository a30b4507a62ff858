#!/usr/bin/env python3
"""Packs a signed release exactly as Release.Verify and Release.Apply read it.

pack-release.py BIN VERSION NOTES MANIFEST SIGNATURE PACKAGE zips the four Release.Files from the
desktop's build output BIN into PACKAGE, writes the manifest JSON to MANIFEST and signs it into
SIGNATURE (PKCS#1 v1.5 over SHA-256) with the development key in stubs/.
"""
import hashlib
import json
import os
import subprocess
import sys
import zipfile

FILES = ["BeautyOS.exe", "Microsoft.Web.WebView2.Core.dll",
         "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll"]
KEY = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "stubs", "release-key.pem")

binaries, version, notes, manifest, signature, package = sys.argv[1:]
for path in (manifest, signature, package):
    os.makedirs(os.path.dirname(os.path.abspath(path)), exist_ok=True)


def sha256(data):
    return hashlib.sha256(data).hexdigest().upper()


files = {}
with zipfile.ZipFile(package, "w", zipfile.ZIP_DEFLATED) as archive:
    for name in FILES:
        with open(os.path.join(binaries, name), "rb") as f:
            data = f.read()
        files[name] = sha256(data)
        archive.writestr(name, data)
with open(package, "rb") as f:
    zipped = f.read()
with open(manifest, "w", encoding="utf-8") as f:
    json.dump({"product": "MellaFen.BeautyOS.Windows", "channel": "pilot", "version": version,
               "notes": notes, "packageSha256": sha256(zipped), "packageBytes": len(zipped),
               "files": files}, f, ensure_ascii=False)
subprocess.run(["openssl", "dgst", "-sha256", "-sign", KEY, "-out", signature, manifest], check=True)
