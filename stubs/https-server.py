#!/usr/bin/env python3
# Stand-in for GMacro's download host: a small HTTPS file server on 127.0.0.1 that serves one folder.
# Its certificate is a throw-away self-signed one for 127.0.0.1, made with openssl on first use and
# handed to Mono's trust store with `cert-sync --user`, so that the updater's HttpClient accepts it;
# each new one has its own subject, as cert-sync loses a new certificate whose subject it already had.
# Usage: stubs/https-server.py FOLDER [PORT]   (no PORT: a free one; the folder's URL is printed)
import functools, http.server, os, ssl, subprocess, sys

home = os.path.join(os.path.expanduser("~"), ".cache", "gmacro-https-stub")
cert, key = os.path.join(home, "cert.pem"), os.path.join(home, "key.pem")
if not os.path.exists(cert):
    os.makedirs(home, exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                    "-subj", f"/CN=127.0.0.1/O=stub {os.getpid()}", "-addext", "subjectAltName=IP:127.0.0.1",
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print(f"https://127.0.0.1:{server.server_port}/", flush=True)
server.serve_forever()
