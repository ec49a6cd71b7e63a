#!/usr/bin/env python3
"""STAND-IN for two outside servers Latch talks to, on 127.0.0.1 only.

- The licence service: POST /v1/licence/validate always answers with a refusal, in the body
  HttpLicenceService reads ({"error": {...}} and no entitlement). It grants nothing, to anyone.
- The release manifest: GET /release serves the JSON file given by --manifest (the publisher's
  {"version": ..., "url": ..., "notes": ...}), read anew on every request; 404 while it is absent.

    python3 stubs/standin_server.py --port 5071 --manifest /path/to/release.json
"""
import argparse
import json
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def serve(port, manifest):
    class Handler(BaseHTTPRequestHandler):
        def _send(self, status, body):
            data = json.dumps(body).encode() if not isinstance(body, bytes) else body
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_POST(self):
            asked = self.rfile.read(int(self.headers.get("Content-Length") or 0))
            if self.path != "/v1/licence/validate":
                return self._send(404, {"error": {"code": "not-found", "message": self.path}})
            try:
                who = json.loads(asked or b"{}").get("userId") or "this user"
            except ValueError:
                return self._send(400, {"error": {"code": "bad-request", "message": "unreadable request"}})
            self._send(200, {"error": {"code": "refused",
                                       "message": f"the licence server refuses {who}"}})

        def do_GET(self):
            if self.path != "/release" or not manifest or not os.path.exists(manifest):
                return self._send(404, {"error": {"code": "not-found", "message": self.path}})
            with open(manifest, "rb") as f:
                self._send(200, f.read())

    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=5071)
    parser.add_argument("--manifest")
    args = parser.parse_args()
    serve(args.port, args.manifest)
