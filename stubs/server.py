#!/usr/bin/env python3
"""Stand-in for the update server: serves a folder over HTTP on 127.0.0.1, also as a proxy
(absolute URL in the request line), so http_proxy=http://127.0.0.1:PORT points the updater at it.
Usage: python3 server.py PORT FOLDER"""
import functools, http.server, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
	def translate_path(self, path):
		return super().translate_path(urllib.parse.urlsplit(path).path)


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), functools.partial(Handler, directory=sys.argv[2])).serve_forever()
