#!/usr/bin/env python3
"""Stand-in for the mail server; no mail server is reachable from these machines.

A small SMTP server on 127.0.0.1 with STARTTLS that writes every mail it receives, as it came,
into a folder (one .eml file each).
Usage: python3 stubs/smtp_server.py <port> <mail folder> <cert.pem> <key.pem>
The certificate:
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=127.0.0.1 \
      -addext subjectAltName=IP:127.0.0.1 -keyout key.pem -out cert.pem
The program trusts it when SSL_CERT_FILE names the system's certificates plus this one:
  cat /etc/ssl/certs/ca-certificates.crt cert.pem > bundle.pem; export SSL_CERT_FILE=$PWD/bundle.pem
"""
import itertools
import os
import socketserver
import ssl
import sys

COUNTER = itertools.count(1)


class Handler(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())
        self.wfile.flush()

    def handle(self):
        tls = False
        recipients = []
        self.reply("220 127.0.0.1 ESMTP")
        while True:
            line = self.rfile.readline()
            if not line:
                return
            command = line.decode("utf-8", "replace").strip()
            verb = command.split(" ")[0].upper()
            if verb == "EHLO":
                self.reply("250-127.0.0.1")
                self.reply("250 8BITMIME" if tls else "250 STARTTLS")
            elif verb == "HELO":
                self.reply("250 127.0.0.1")
            elif verb == "STARTTLS" and not tls:
                self.reply("220 go ahead")
                self.connection = self.server.context.wrap_socket(self.connection, server_side=True)
                self.rfile = self.connection.makefile("rb")
                self.wfile = self.connection.makefile("wb")
                tls = True
            elif verb in ("MAIL", "RSET"):
                recipients = []
                self.reply("250 OK")
            elif verb == "RCPT":
                recipients.append(command[8:])
                self.reply("250 OK")
            elif verb == "DATA" and recipients:
                self.reply("354 end with <CRLF>.<CRLF>")
                self.save(self.read_data())
                self.reply("250 OK")
            elif verb == "NOOP":
                self.reply("250 OK")
            elif verb == "QUIT":
                self.reply("221 bye")
                return
            else:
                self.reply("503 bad sequence" if verb in ("DATA", "STARTTLS") else "502 not implemented")

    def read_data(self):
        lines = []
        while True:
            line = self.rfile.readline()
            if not line or line.rstrip(b"\r\n") == b".":
                return b"".join(lines)
            lines.append(line[1:] if line.startswith(b"..") else line)

    def save(self, data):
        name = os.path.join(self.server.folder, f"mail{next(COUNTER):04d}.eml")
        with open(name + ".part", "wb") as f:
            f.write(data)
        os.replace(name + ".part", name)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    port, folder, cert, key = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
    os.makedirs(folder, exist_ok=True)
    server = Server(("127.0.0.1", port), Handler)
    server.folder = folder
    server.context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    server.context.load_cert_chain(cert, key)
    print(f"smtp on 127.0.0.1:{port}, mails into {folder}", flush=True)
    server.serve_forever()
