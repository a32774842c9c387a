"""Stand-in SMTP server for SendHO on this machine: Debian's aiosmtpd, launched with STARTTLS
(old TLS accepted, as Mono's SmtpClient offers TLS 1.0 only), AUTH that accepts only the
MailUser/MailPass of the given SendHO.ini, and each message kept in RUN_DIR/Maildir.

Usage: /usr/bin/python3 stubs/smtpd.py SendHO.ini RUN_DIR   (RUN_DIR holds cert.pem and key.pem)
"""
import configparser
import os
import ssl
import sys
import threading

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import AuthResult

ini = configparser.ConfigParser(interpolation=None)
ini.read(sys.argv[1], encoding="utf-8")
setting = ini["setting"]
run_dir = sys.argv[2]

tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.minimum_version = ssl.TLSVersion.TLSv1
tls.set_ciphers("DEFAULT:@SECLEVEL=0")
tls.load_cert_chain(os.path.join(run_dir, "cert.pem"), os.path.join(run_dir, "key.pem"))


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = (auth_data.login == setting["MailUser"].encode()
          and auth_data.password == setting["MailPass"].encode())
    return AuthResult(success=ok)


controller = Controller(Mailbox(os.path.join(run_dir, "Maildir")), hostname="127.0.0.1",
                        port=int(setting["MailServerPort"]), tls_context=tls,
                        require_starttls=True, auth_required=True, authenticator=authenticate)
controller.start()
print("SMTP stand-in listening on 127.0.0.1:%s" % setting["MailServerPort"], flush=True)
threading.Event().wait()
