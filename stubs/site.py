#!/usr/bin/env python3
"""Stand-in for the PC-help site, on 127.0.0.1 at the port given: /code hands out a code, /check
accepts only those, /upload keeps the files sent for one, /report/CODE lists them."""
import email.parser, email.policy, random, string, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

codes = {}  # each handed-out code: the files uploaded for it, by name
REFUSED = "Код не найден. Получите новый код на странице проверки."


class Site(BaseHTTPRequestHandler):
    def answer(self, status, text, kind="text/plain"):
        body = text.encode()
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path == "/code":
            code = "".join(random.choices(string.ascii_uppercase + string.digits, k=6))
            code = code[:3] + "-" + code[3:]
            codes[code] = {}
            return self.answer(200, code)
        if url.path == "/check":
            known = parse_qs(url.query).get("code", [""])[0] in codes
            return self.answer(200, "") if known else self.answer(403, REFUSED)
        files = codes.get(url.path.replace("/report/", "", 1))
        if files is None:
            return self.answer(404, "Нет такой страницы.")
        rows = "".join(f"<li>{name}: {len(data)} байт</li>" for name, data in files.items())
        self.answer(200, f"<ul>{rows}</ul>", "text/html")

    def do_POST(self):
        body = self.rfile.read(int(self.headers["Content-Length"]))
        form = email.parser.BytesParser(policy=email.policy.default).parsebytes(
            b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body)
        code, files = None, {}
        for part in form.iter_parts():
            if part.get_filename():
                files[part.get_filename()] = part.get_payload(decode=True)
            else:
                code = part.get_content()
        if code not in codes:
            return self.answer(403, REFUSED)
        codes[code] = files
        self.answer(200, f"http://{self.headers['Host']}/report/{code}")

    def log_message(self, *args):
        pass


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Site).serve_forever()
