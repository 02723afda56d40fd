"""Stand-in for the remote Jev endpoint, on 127.0.0.1 at a free port that it prints first.

It answers Jev.Next's request without a model: 401 without a Bearer key; otherwise the menu option
(output.schema.properties) whose label shares the most words with the goal, the first in menu order
on a tie; "done" once a step in input.recent shares at least as many goal words in its reason;
"ask" when no option shares a word. Words are split at whitespace, in any case.
"""
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def choose(request):
    goal = set(request["input"]["goal"].lower().split())
    shared = lambda text: len(goal & set((text or "").lower().split()))
    menu = request["output"]["schema"]["properties"]
    best = max(menu, key=lambda k: shared(menu[k]))  # max keeps the first of equal options
    if shared(menu[best]) == 0:
        return "ask"
    if any(shared(step.get("reason")) >= shared(menu[best]) for step in request["input"].get("recent") or []):
        return "done"
    return best


class Jev(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # so an Expect: 100-continue request gets its 100 at once

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def do_POST(self):
        request = self.body()
        if not self.headers.get("Authorization", "").startswith("Bearer ") or not self.headers["Authorization"][7:].strip():
            status, reply = 401, {"error": "missing key"}
        else:
            status, reply = 200, {"answers": {"next": {"type": "choice", "choice": choose(json.loads(request)), "confidence": 0.9}}}
        data = json.dumps(reply).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", 0), Jev)
print(server.server_address[1], flush=True)
server.serve_forever()
