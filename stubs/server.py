# Stand-in for the studio server: a page for the session token it prints, until its input ends.
import html, http.cookies, http.server, secrets, sys, threading

token = secrets.token_hex(16)
page = """<h1>GalviRel Studio (stand-in)</h1><p>Profile: %s</p><a href="/studio/#sampler">Sampler</a>
<a href="http://127.0.0.1:18782/">Other origin</a> <a href="http://127.0.0.1:18782/" target="_blank">Popup</a>
<a href="https://127.0.0.1/" target="_blank">Https</a>""" % html.escape(sys.argv[1])


class Studio(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        cookie = http.cookies.SimpleCookie(self.headers["Cookie"]).get("ng_studio_session")
        if not self.path.startswith("/studio/") or not cookie or cookie.value != token:
            return self.send_error(403)
        self.send_response(200)
        self.end_headers()
        self.wfile.write(page.encode())


try:
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 18781), Studio)
except OSError as error:
    sys.exit(error)
print(token, flush=True)
threading.Thread(target=server.serve_forever, daemon=True).start()
sys.stdin.read()
