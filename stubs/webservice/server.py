#!/usr/bin/env python3
"""Stand-in for the reader web service, which can't be had here.

Serves only what WebAPIClient calls, from a folder read on every request:
  GET /reader/{publicKey}?readerId=ID
      the folder's reader.json
  GET /reader/{publicKey}/screen/output?readerId=ID&screenIndex=S&imageIndex=I
      the folder's file screen{S}-{I}.*, typed by its extension
A public key or reader id other than the ones given at start, or a missing file: 404.
"""
import argparse
import glob
import os
import ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

MEDIA_TYPES = {".png": "image/png", ".jpg": "image/jpg", ".pdf": "application/pdf"}


def make_handler(folder, public_key, reader_id):
    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            url = urlparse(self.path)
            query = {k: v[0] for k, v in parse_qs(url.query).items()}
            parts = url.path.strip("/").split("/")
            if len(parts) < 2 or parts[0] != "reader" or parts[1].lower() != public_key.lower() \
                    or query.get("readerId") != reader_id:
                return self.send_error(404)
            if len(parts) == 2:
                return self.send_file(os.path.join(folder, "reader.json"), "application/json")
            if parts[2:] == ["screen", "output"]:
                name = "screen%s-%s" % (query.get("screenIndex"), query.get("imageIndex"))
                for path in glob.glob(os.path.join(glob.escape(folder), name + ".*")):
                    extension = os.path.splitext(path)[1].lower()
                    return self.send_file(path, MEDIA_TYPES.get(extension, "application/octet-stream"))
            self.send_error(404)

        def send_file(self, path, content_type):
            try:
                with open(path, "rb") as f:
                    data = f.read()
            except OSError:
                return self.send_error(404)
            self.send_response(200)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    return Handler


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=5080)
    parser.add_argument("--folder", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "sample"))
    parser.add_argument("--public-key", required=True)
    parser.add_argument("--reader-id", required=True)
    parser.add_argument("--cert", help="certificate file (PEM): serve https")
    parser.add_argument("--key", help="private key file (PEM) of --cert")
    args = parser.parse_args()

    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(args.folder, args.public_key, args.reader_id))
    if args.cert:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(args.cert, args.key)
        server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Serving %s on %s://127.0.0.1:%d" % (args.folder, "https" if args.cert else "http", args.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
