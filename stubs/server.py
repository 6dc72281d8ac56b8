#!/usr/bin/env python3
# Stand-in for the launcher's update server: serves FOLDER as static files over HTTPS on localhost:PORT
# (the query string is ignored, a missing file is a 404). Its self-signed localhost certificate is made once per
# HOME with openssl and trusted by Mono there with cert-sync --user, which drops an older certificate of
# the same name. Usage: server.py PORT FOLDER
import functools, http.server, os, ssl, subprocess, sys
port, folder, home = int(sys.argv[1]), sys.argv[2], os.path.expanduser("~/.config/drareria-stub")
cert, key = os.path.join(home, "cert.pem"), os.path.join(home, "key.pem")
if not os.path.exists(cert):
    os.makedirs(home, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert], check=True, capture_output=True)
subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); ctx.load_cert_chain(cert, key)
srv = http.server.ThreadingHTTPServer(("localhost", port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
print("serving", folder, "on https://localhost:%d/" % port, flush=True)
srv.serve_forever()
