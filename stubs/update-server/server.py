#!/usr/bin/env python3
"""Stand-in for the vendor's update service and audit endpoint (https://connect.obtevanonline.example).

It serves, on 127.0.0.1:443, what the host's App.config endpoints name:
  GET  /api/autoupdate   the update configuration
  GET  /deployment/...   Deployment.manifest (signed with xmlsec1) and the module files
  POST /api/audit        appends the posted AuditEvent XML to audit.log
Its files live in stubs/update-server/data. Uses Debian's openssl and xmlsec1.

  server.py start [Blocking|Warning|Disabled|old]   (root) set up TLS, publish 1.0.0.0, serve
  server.py publish VERSION [module|manifest]       publish the stand-in feature loader at VERSION,
                                                     optionally tampered: a module whose bytes differ
                                                     from its sha256, or a manifest changed after signing
"""
import base64
import hashlib
import http.server
import os
import ssl
import subprocess
import sys

HOST = "connect.obtevanonline.example"
HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "data")
DEPLOYMENT = os.path.join(DATA, "deployment")
LOADER = os.path.join(HERE, "..", "FeatureLoader", "ObteVan.Connect.FeatureLoader.csproj")
SIGNATURE_TEMPLATE = (
    '<Signature xmlns="http://www.w3.org/2000/09/xmldsig#"><SignedInfo>'
    '<CanonicalizationMethod Algorithm="http://www.w3.org/2001/10/xml-exc-c14n#"/>'
    '<SignatureMethod Algorithm="http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"/>'
    '<Reference URI=""><Transforms>'
    '<Transform Algorithm="http://www.w3.org/2000/09/xmldsig#enveloped-signature"/>'
    '<Transform Algorithm="http://www.w3.org/2001/10/xml-exc-c14n#"/></Transforms>'
    '<DigestMethod Algorithm="http://www.w3.org/2001/04/xmlenc#sha256"/><DigestValue/></Reference>'
    '</SignedInfo><SignatureValue/></Signature>')


def data(name):
    return os.path.join(DATA, name)


def run(*args):
    result = subprocess.run(args, stdout=subprocess.PIPE, stderr=subprocess.STDOUT)
    if result.returncode:
        sys.exit(result.stdout.decode())


def make_certificate(name, common_name):
    if not os.path.exists(data(name + ".crt")):
        run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
            "-keyout", data(name + ".key"), "-out", data(name + ".crt"),
            "-subj", "/CN=" + common_name, "-addext", "subjectAltName=DNS:" + common_name)


def trust_tls_certificate():
    # update-ca-certificates runs cert-sync, which fills Mono's trust store from the system bundle.
    # When the certificate replaced one with the same subject, that first cert-sync only removes the
    # old one from Mono's store, so cert-sync runs once more to add the new one.
    target = "/usr/local/share/ca-certificates/" + HOST + ".crt"
    with open(data("tls.crt"), "rb") as source:
        certificate = source.read()
    if not os.path.exists(target) or open(target, "rb").read() != certificate:
        with open(target, "wb") as output:
            output.write(certificate)
        run("update-ca-certificates")
        run("cert-sync", "/etc/ssl/certs/ca-certificates.crt")
    with open("/etc/hosts") as hosts:
        if any(HOST in line.split() for line in hosts if not line.startswith("#")):
            return
    with open("/etc/hosts", "a") as hosts:
        hosts.write("127.0.0.1 " + HOST + "\n")


def write_update_configuration(mode):
    location = "https://" + HOST + "/deployment/"
    if mode == "old":
        xml = "<UpdateConfiguration><Value>" + location + "</Value></UpdateConfiguration>"
    else:
        der = subprocess.run(["openssl", "x509", "-in", data("sign.crt"), "-outform", "DER"],
                             check=True, stdout=subprocess.PIPE).stdout
        xml = ("<UpdateConfiguration><Location>" + location + "</Location><SignatureCheckingMode>" + mode +
               "</SignatureCheckingMode><PublicKeyBase64EncodedPrimary>" + base64.b64encode(der).decode() +
               "</PublicKeyBase64EncodedPrimary></UpdateConfiguration>")
    with open(data("autoupdate.xml"), "w") as output:
        output.write(xml)


def publish(version, tamper=None):
    make_certificate("sign", "ObteVan update signing")
    for name in os.listdir(DEPLOYMENT) if os.path.isdir(DEPLOYMENT) else []:
        os.remove(os.path.join(DEPLOYMENT, name))
    run("dotnet", "build", LOADER, "-nologo", "-p:Version=" + version, "-p:DebugType=none", "-o", DEPLOYMENT)
    files = ""
    for name in sorted(os.listdir(DEPLOYMENT)):
        with open(os.path.join(DEPLOYMENT, name), "rb") as module:
            digest = base64.b64encode(hashlib.sha256(module.read()).digest()).decode()
        files += '<file name="' + name + '" sha256="' + digest + '"/>'
    # No whitespace between elements: the host loads the manifest without preserving it.
    template = data("manifest-template.xml")
    with open(template, "w") as output:
        output.write('<deployment version="' + version + '"><files>' + files + "</files>" +
                     SIGNATURE_TEMPLATE + "</deployment>")
    manifest = os.path.join(DEPLOYMENT, "Deployment.manifest")
    run("xmlsec1", "--sign", "--privkey-pem", data("sign.key"), "--output", manifest, template)
    if tamper == "module":
        with open(os.path.join(DEPLOYMENT, "ObteVan.Connect.FeatureLoader.dll"), "ab") as module:
            module.write(b"\0")
    elif tamper == "manifest":
        with open(manifest) as signed:
            text = signed.read()
        with open(manifest, "w") as output:
            output.write(text.replace("<deployment ", '<deployment tampered="true" ', 1))
    print("published " + version + (" (tampered " + tamper + ")" if tamper else ""))


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/api/autoupdate":
            file = data("autoupdate.xml")
        elif path.startswith("/deployment/") and "/" not in path[len("/deployment/"):]:
            file = os.path.join(DEPLOYMENT, path[len("/deployment/"):])
        else:
            file = None
        if not file or not os.path.isfile(file):
            self.send_error(404)
            return
        with open(file, "rb") as source:
            body = source.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/xml" if path == "/api/autoupdate" else "application/octet-stream")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.path != "/api/audit":
            self.send_error(404)
            return
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        with open(data("audit.log"), "ab") as log:
            log.write(body + b"\n")
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()


def start(mode):
    make_certificate("tls", HOST)
    trust_tls_certificate()
    publish("1.0.0.0")
    write_update_configuration(mode)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(data("tls.crt"), data("tls.key"))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving https://" + HOST + " on 127.0.0.1:443 (" + mode + ")", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    os.makedirs(DATA, exist_ok=True)
    command = sys.argv[1:2]
    modes = {"blocking": "Blocking", "warning": "Warning", "disabled": "Disabled", "old": "old"}
    mode = (sys.argv[2:3] or ["Blocking"])[0].lower()
    if command == ["start"] and len(sys.argv) <= 3 and mode in modes:
        start(modes[mode])
    elif command == ["publish"] and len(sys.argv) in (3, 4):
        publish(sys.argv[2], (sys.argv[3:4] or [None])[0])
    else:
        sys.exit(__doc__)
