#!/usr/bin/env python3
"""Stands in for the builder of setup files, which this repository does not hold.

Usage: make-setup.py STUB GAME_DIR CONFIG_JSON OUT

Packs GAME_DIR (runtimes under its .ds-redist/ subfolder) as tar, then zstd; fills in the config's
installedBytes, fileCount and payloadSha256 the way Extractor counts and checks them (game files
only, the hash over the compressed payload); and writes stub, config, payload and the footer that
SfxFormat reads.
"""
import hashlib, io, json, os, struct, subprocess, sys, tarfile

stub, game, config_path, out = sys.argv[1:5]

tar_bytes = io.BytesIO()
installed_bytes = file_count = 0
with tarfile.open(fileobj=tar_bytes, mode="w", format=tarfile.GNU_FORMAT) as tar:
    for root, dirs, names in os.walk(game):
        dirs.sort()
        for name in sorted(names):
            path = os.path.join(root, name)
            # No leading "./": Extractor routes runtimes by the ".ds-redist/" prefix.
            rel = os.path.relpath(path, game).replace(os.sep, "/")
            tar.add(path, arcname=rel, recursive=False)
            if not rel.startswith(".ds-redist/"):
                installed_bytes += os.path.getsize(path)
                file_count += 1
payload = subprocess.run(["zstd", "-q", "-c"], input=tar_bytes.getvalue(),
                         stdout=subprocess.PIPE, check=True).stdout

with open(config_path, encoding="utf-8") as f:
    config = json.load(f)
config.update(installedBytes=installed_bytes, fileCount=file_count,
              payloadSha256=hashlib.sha256(payload).hexdigest())
config_bytes = json.dumps(config, ensure_ascii=False).encode("utf-8")

with open(stub, "rb") as f:
    stub_bytes = f.read()
config_offset = len(stub_bytes)
payload_offset = config_offset + len(config_bytes)
with open(out, "wb") as f:
    f.write(stub_bytes + config_bytes + payload)
    f.write(struct.pack("<qqqq", config_offset, len(config_bytes), payload_offset, len(payload)) + b"GLXSFX01")
print(f"{out}: {file_count} files, {installed_bytes} bytes, payload {len(payload)} bytes")
