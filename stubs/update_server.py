# Stand-in for the update host: serves a folder to proxy-form requests; usage: update_server.py PORT FOLDER
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        # "GET http://host/SoftWare/xl2/a.dll" -> FOLDER/SoftWare/xl2/a.dll
        return super().translate_path(urllib.parse.urlsplit(path).path)


port, folder = int(sys.argv[1]), sys.argv[2]
os.chdir(folder)
http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
