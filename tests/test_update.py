import os
import re
import socket
import subprocess
import sys
import time

import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(ROOT, "bin", "Debug", "net48", "UpdateHlp.exe")
with open(os.path.join(ROOT, "src", "Form1.cs"), encoding="utf-8") as f:
    HEADER = re.search(r'autoUp="([^"]+)"', f.read()).group(1)
OLD = HEADER + "\na.dll 1\nb.dll 1\nupdatehlp.exe 1\n"


@pytest.fixture(scope="session")
def display():
    r, w = os.pipe()
    xvfb = subprocess.Popen(["Xvfb", "-displayfd", str(w), "-screen", "0", "800x600x24"], pass_fds=[w])
    os.close(w)
    name = ":" + os.read(r, 16).decode().strip()
    wm = subprocess.Popen(["openbox"], env=dict(os.environ, DISPLAY=name), stderr=subprocess.DEVNULL)
    time.sleep(1)
    yield name
    wm.terminate()
    xvfb.terminate()


def run(tmp_path, display, host, local, box=False, serve=True):
    """Runs UpdateHlp.exe in tmp_path/prog against the stand-in host; answers a message box with Enter."""
    prog, root = tmp_path / "prog", tmp_path / "host"
    for folder, files in ((prog, local), (root / "SoftWare" / "xl2", host)):
        folder.mkdir(parents=True)
        for name, text in files.items():
            (folder / name).write_text(text)
    with socket.socket() as s:
        s.bind(("127.0.0.1", 0))
        port = s.getsockname()[1]
    env = dict(os.environ, DISPLAY=display, http_proxy="http://127.0.0.1:%d" % port)
    server = app = None
    try:
        if serve:
            server = subprocess.Popen([sys.executable, os.path.join(ROOT, "stubs", "update_server.py"), str(port), str(root)])
            deadline = time.time() + 20
            while socket.socket().connect_ex(("127.0.0.1", port)):
                assert time.time() < deadline
                time.sleep(0.2)
        app = subprocess.Popen(["mono", EXE], cwd=prog, env=env)
        if box:
            deadline = time.time() + 60
            while subprocess.run(["xdotool", "search", "--onlyvisible", "--name", "^OK$"], env=env, capture_output=True).returncode:
                assert app.poll() is None and time.time() < deadline
                time.sleep(0.5)
            time.sleep(1)
            assert app.poll() is None, "ended before the message box was answered"
            subprocess.run(["xdotool", "key", "Return"], env=env, check=True)
        assert app.wait(timeout=60) == 0
    finally:
        for p in (app, server):
            if p and p.poll() is None:
                p.kill()
    return prog


def test_update_downloads_changed_files(tmp_path, display):
    new = HEADER + "\na.dll 1\nb.dll 2\nupdatehlp.exe 2\nc.dll 1\n"
    host = {"WebUpdate.txt": new, "a.dll": "new a", "b.dll": "new b", "c.dll": "new c", "updatehlp.exe": "new exe"}
    prog = run(tmp_path, display, host, {"AutoUpdate.ini": OLD, "a.dll": "old a", "updatehlp.exe": "old exe"})
    assert (prog / "a.dll").read_text() == "old a"
    assert (prog / "updatehlp.exe").read_text() == "old exe"
    assert (prog / "b.dll").read_text() == "new b"
    assert (prog / "c.dll").read_text() == "new c"
    assert (prog / "AutoUpdate.ini").read_text() == new
    assert not (prog / "WebUpdate.txt").exists()


def test_empty_local_list_downloads_all(tmp_path, display):
    new = HEADER + "\na.dll 2\n"
    prog = run(tmp_path, display, {"WebUpdate.txt": new, "a.dll": "new a"}, {"AutoUpdate.ini": "", "a.dll": "old a"})
    assert (prog / "a.dll").read_text() == "new a"
    assert (prog / "AutoUpdate.ini").read_text() == new


def test_nothing_to_update(tmp_path, display):
    prog = run(tmp_path, display, {"WebUpdate.txt": OLD, "a.dll": "new a"}, {"AutoUpdate.ini": OLD, "a.dll": "old a"})
    assert (prog / "a.dll").read_text() == "old a"
    assert (prog / "AutoUpdate.ini").read_text() == OLD


@pytest.mark.parametrize("header, has_a, local_ini, serve, box", [
    ("Other", True, True, True, True),  # refused list
    (HEADER, False, True, True, True),  # listed file missing on the host
    (HEADER, True, False, True, True),  # no AutoUpdate.ini
    (HEADER, True, True, False, False),  # host unreachable
], ids=["refused-list", "missing-file", "no-local-list", "unreachable"])
def test_errors_leave_local_list(tmp_path, display, header, has_a, local_ini, serve, box):
    host = {"WebUpdate.txt": header + "\na.dll 2\nb.dll 1\nupdatehlp.exe 1\n"}
    if has_a:
        host["a.dll"] = "new a"
    local = {"a.dll": "old a"}
    if local_ini:
        local["AutoUpdate.ini"] = OLD
    prog = run(tmp_path, display, host, local, box, serve)
    if has_a:  # a failed download leaves no file behind
        assert (prog / "a.dll").read_text() == "old a"
    assert (prog / "AutoUpdate.ini").exists() == local_ini
    if local_ini:
        assert (prog / "AutoUpdate.ini").read_text() == OLD
