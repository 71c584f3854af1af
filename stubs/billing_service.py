"""Stand-in for the RelayDesk licence and billing service (not the real service).

It answers SubscriptionLicense's requests and always reports an unpaid device:
  GET  /licence/<device>  -> {"active": false, "pending": false, "billing": true}
  POST /checkout, /portal -> {"url": "<this server>/unpaid"}, a page saying no payment is possible
Run: python3 stubs/billing_service.py [--port 8443] [--cert cert.pem --key key.pem]
"""
import argparse
import json
import ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, kind="application/json"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path.startswith("/licence/"):
            self.answer(200, json.dumps({"active": False, "pending": False, "billing": True}))
        elif self.path == "/unpaid":
            self.answer(200, "<p>Billing stand-in: no payment can be made here.</p>", "text/html")
        else:
            self.answer(404, "{}")

    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if self.path in ("/checkout", "/portal"):
            scheme = "https" if isinstance(self.connection, ssl.SSLSocket) else "http"
            self.answer(200, json.dumps({"url": f"{scheme}://{self.headers['Host']}/unpaid"}))
        else:
            self.answer(404, "{}")


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--cert")
    parser.add_argument("--key")
    options = parser.parse_args()
    server = ThreadingHTTPServer(("localhost", options.port), Handler)
    if options.cert:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(options.cert, options.key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
