#!/usr/bin/env python3
"""Stand-in for the health plan's secure web mailbox, which can't be had here.

Usage: healthplan_site.py MAILBOX_FOLDER USER_ID PASSWORD [HTTPS_PORT [HTTP_PORT]]
https on localhost (a self-signed certificate made at start, Basic sign-in) lists, serves and
deletes the mailbox folder's files; http serves the plain home page.
"""
import base64, datetime, http.server, os, ssl, subprocess, sys, tempfile, threading, urllib.parse

box, user, password = sys.argv[1:4]
https_port = int(sys.argv[4]) if len(sys.argv) > 4 else 8443
http_port = int(sys.argv[5]) if len(sys.argv) > 5 else 8080
AUTH = 'Basic ' + base64.b64encode(f'{user}:{password}'.encode()).decode()
PAGE = '<html><head><title>%s</title></head><body>%s</body></html>'


class Site(http.server.BaseHTTPRequestHandler):
    def send(self, code, body, headers=()):
        body = body if isinstance(body, bytes) else body.encode()
        self.send_response(code)
        for header in headers:
            self.send_header(*header)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.server.server_port == http_port:
            return self.send(200, PAGE % ('Health Plan', 'Welcome to the Health Plan'))
        if self.headers.get('Authorization') != AUTH:
            return self.send(401, 'Sign in', [('WWW-Authenticate', 'Basic realm="WebMailBox"')])
        url = urllib.parse.urlsplit(self.path)
        query = urllib.parse.parse_qs(url.query)
        name = (query.get('filename') or query.get('deleteFile') or [''])[0]
        path = os.path.join(box, name)
        found = '/' not in name and '\\' not in name and os.path.isfile(path)
        if url.path == '/WebMailBox/':
            self.send(200, PAGE % ('Health Plan - Support Information', 'Your secure mailbox'))
        elif url.path == '/WebMailBox/DownloadFiles.asp':
            rows = ''.join(
                f'<tr><td><a href="SaveFile.asp?filename={n}">{n}</a></td><td>'
                + datetime.date.fromtimestamp(os.path.getmtime(os.path.join(box, n))).strftime('%m/%d/%Y')
                + f'</td><td><a href="deletefile.asp?deleteFile={n}">Delete</a></td></tr>'
                for n in sorted(os.listdir(box)))
            self.send(200, PAGE % ('Health Plan - Download Files', '<table>' + rows + '</table>'))
        elif url.path == '/WebMailBox/SaveFile.asp':
            if found:
                with open(path, 'rb') as f:
                    return self.send(200, f.read())
            self.send(200, PAGE % ('Health Plan', 'File does not exist'))
        elif url.path == '/WebMailBox/deletefile.asp':
            if found:
                os.remove(path)
            self.send(302, '', [('Location', '/WebMailBox/DownloadFiles.asp')])
        else:
            self.send(404, PAGE % ('Not Found', self.path))

    def log_message(self, *args):
        pass


folder = tempfile.mkdtemp()
cert, key = os.path.join(folder, 'cert.pem'), os.path.join(folder, 'key.pem')
subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '1', '-subj', '/CN=localhost',
                '-addext', 'subjectAltName=DNS:localhost', '-keyout', key, '-out', cert], check=True, capture_output=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
secure = http.server.ThreadingHTTPServer(('localhost', https_port), Site)
secure.socket = context.wrap_socket(secure.socket, server_side=True)
home = http.server.ThreadingHTTPServer(('localhost', http_port), Site)
threading.Thread(target=home.serve_forever, daemon=True).start()
print(f'Listening on https://localhost:{https_port}/WebMailBox/ and http://localhost:{http_port}/', flush=True)
secure.serve_forever()
