#!/usr/bin/env python3
# Stand-in for the outside SMS gateway that MessageSender posts text messages to; for tests only.
# It accepts any form POST, keeps the path, the Authorization header and the form fields as a
# .json file in the folder named by the first argument, and answers 201. Port: second argument.
import json
import pathlib
import sys
import uuid
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

folder = pathlib.Path(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8025


class Gateway(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        message = {"path": self.path, "authorization": self.headers.get("Authorization"),
                   "form": {k: v[0] for k, v in parse_qs(body).items()}}
        (folder / f"{uuid.uuid4().hex}.json").write_text(json.dumps(message))
        answer = json.dumps({"status": "queued"}).encode()
        self.send_response(201)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)


folder.mkdir(parents=True, exist_ok=True)
HTTPServer(("127.0.0.1", port), Gateway).serve_forever()
