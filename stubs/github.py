#!/usr/bin/env python3
# Stand-in for GitHub (raw files, the source zip, release assets, the nodtool release) as a local static server.
#   github.py SERVE_DIR [PORT] [--port PORT_DIR] [--a FILE] [--b FILE] [--version V] [--launcher V] [--repo R]
#   github.py --stop SERVE_DIR
# Fills SERVE_DIR as raw_url and web_url answer (both point at the one server): <repo>/main/version.json,
# <repo>/archive/refs/heads/main.zip (one top folder: a newer version.json, changed tools/build-wario.sh/.ps1, a new
# file, an unchanged tools/game-standin.sh, and entries in protected folders, .git/, .github/ and outside the folder
# that must be skipped), <repo>/releases/download/v<launcher>/<asset> (A's single-file publish --a, B's exe --b) and
# the stand-in nodtool at the release path src/Core/DiscTool.cs downloads from. Defaults: version 1.3.0, launcher
# 1.1.0 when --a or --b is given (else 1.0.0), repo bririlor/Wario-Land-Shake-It-Native-PC (update_repo's default).
# With PORT: serves SERVE_DIR on 127.0.0.1:PORT in the background (pid in SERVE_DIR/.server.pid, log
# SERVE_DIR/.server.log) and prints the URL; --port PORT_DIR also writes raw_url/web_url into
# PORT_DIR/Play/UserData/launcher.ini. --stop ends that server. Exit 1 when the server does not come up.
import argparse, json, os, re, shutil, signal, socket, subprocess, sys, time, zipfile

stubs = os.path.dirname(os.path.abspath(__file__))
src = os.path.join(os.path.dirname(stubs), "src")

def source(path):
    try: return open(os.path.join(src, path), encoding="utf-8").read()
    except OSError: return ""

def put(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f: f.write(data)

ap = argparse.ArgumentParser()
ap.add_argument("serve_dir"); ap.add_argument("tcp", nargs="?", type=int)
ap.add_argument("--port", dest="port_dir"); ap.add_argument("--a"); ap.add_argument("--b")
ap.add_argument("--version", default="1.3.0"); ap.add_argument("--launcher"); ap.add_argument("--stop", action="store_true")
ap.add_argument("--repo", default="bririlor/Wario-Land-Shake-It-Native-PC")
o = ap.parse_args()
if o.port_dir and not o.tcp: ap.error("--port needs PORT")
root = os.path.abspath(o.serve_dir)
pidfile = os.path.join(root, ".server.pid")

if o.stop:
    try:
        pid = int(open(pidfile).read()); os.remove(pidfile)
        if b"http.server" not in open("/proc/%d/cmdline" % pid, "rb").read(): raise OSError("pid %d is not the server" % pid)
        os.kill(pid, signal.SIGTERM); print("stopped")
    except (OSError, ValueError) as e: sys.exit("no server to stop: %s" % e)
    sys.exit(0)

launcher = o.launcher or ("1.1.0" if o.a or o.b else "1.0.0")
manifest = json.dumps({"version": o.version, "launcher": launcher, "quick_from": "1.0.0",
                       "notes_en": "Stand-in update %s: new build script." % o.version,
                       "notes_es": "Actualización de prueba %s: nuevo script de compilación." % o.version}, indent=2, ensure_ascii=False).encode() + b"\n"
repo = os.path.join(root, *o.repo.split("/"))
put(os.path.join(repo, "main", "version.json"), manifest)

build = open(os.path.join(stubs, "build-wario.sh"), "rb").read() + b"# stand-in update %s\n" % o.version.encode()
never = b"Written by the stand-in update: must never reach the port.\n"
top = o.repo.split("/")[-1] + "-main/"
entries = {"version.json": manifest, "tools/build-wario.sh": build, "tools/build-wario.ps1": build,
           "tools/game-standin.sh": open(os.path.join(stubs, "game.sh"), "rb").read(),
           "UPDATED.txt": b"New file in %s.\n" % o.version.encode()}
for p in ("game/main.dol", "generated/gen.c", "nb-linux/x.o", "nb-win/x.obj", "build-logs/status.txt",
          "Play/UserData/Config.toml", "toolchain/x", ".git/config", ".github/workflows/ci.yml", "../outside.txt"):
    entries[p] = never
os.makedirs(os.path.join(repo, "archive", "refs", "heads"), exist_ok=True)
with zipfile.ZipFile(os.path.join(repo, "archive", "refs", "heads", "main.zip"), "w", zipfile.ZIP_DEFLATED) as z:
    z.writestr(top, b"")
    for name, data in entries.items(): z.writestr(top + name, data)

# Launcher assets: A's name from Platform.LauncherAssetName (the Linux one), B's from MainForm's download address.
a_names = [n for n in re.findall(r'"([^"]+)"', "".join(re.findall(r"LauncherAssetName\s*=>.*", source("Core/Platform.cs")))) if not n.endswith(".exe")]
b_names = re.findall(r'releases/download/v"\s*\+\s*\w+\s*\+\s*"/([^"]+)"', source("MainForm.cs"))
rel = os.path.join(repo, "releases", "download", "v" + launcher)
for f, names in ((o.a, a_names or ["WarioLauncher-linux-x64"]), (o.b, b_names or ["WarioLauncher.exe"])):
    if f:
        for n in names: put(os.path.join(rel, n), open(f, "rb").read())

# nodtool: the release path and asset names that DiscTool.cs downloads.
disc = source("Core/DiscTool.cs")
nod = (re.findall(r'"([\w.-]+/[\w.-]+/releases/download/[^"]*)"', disc) or ["encounter/nod/releases/download/v2.0.0-alpha.10/"])[0]
for n in re.findall(r'"(nodtool-[^"]+)"', disc) or ["nodtool-linux-x86_64", "nodtool-windows-x86_64.exe"]:
    put(os.path.join(root, *nod.strip("/").split("/"), n), open(os.path.join(stubs, "nodtool"), "rb").read())
    os.chmod(os.path.join(root, *nod.strip("/").split("/"), n), 0o755)

for d, _, fs in sorted(os.walk(root)):
    for f in sorted(fs):
        if not f.startswith(".server"): print(os.path.relpath(os.path.join(d, f), root))

if o.tcp:
    url = "http://127.0.0.1:%d/" % o.tcp
    try: socket.create_connection(("127.0.0.1", o.tcp), 0.5).close(); sys.exit("port %d is already in use" % o.tcp)
    except OSError: pass
    p = subprocess.Popen([sys.executable, "-m", "http.server", str(o.tcp), "--bind", "127.0.0.1", "--directory", root],
                         stdout=open(os.path.join(root, ".server.log"), "ab"), stderr=subprocess.STDOUT, start_new_session=True)
    for _ in range(50):
        try: socket.create_connection(("127.0.0.1", o.tcp), 0.2).close(); break
        except OSError:
            if p.poll() is not None: sys.exit("server did not start (port %d in use?), see %s/.server.log" % (o.tcp, root))
            time.sleep(0.1)
    open(pidfile, "w").write(str(p.pid))
    print("serving %s at %s (pid %d)" % (root, url, p.pid))
    if o.port_dir:
        ini = os.path.join(o.port_dir, "Play", "UserData", "launcher.ini")
        lines = [l for l in (open(ini).read().splitlines() if os.path.exists(ini) else [])
                 if l.split("=")[0].strip() not in ("raw_url", "web_url")]
        put(ini, ("\n".join(lines + ["raw_url=" + url, "web_url=" + url]) + "\n").encode())
        print("wrote raw_url and web_url into " + ini)
