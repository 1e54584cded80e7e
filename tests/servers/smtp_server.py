# The SMTP server of the tests, on 127.0.0.1: every message it accepts is written to <mail dir> as
# one .eml file, headed by the user name the client authenticated as (X-Authenticated-User).
# AUTH (PLAIN or LOGIN, without TLS) is required and accepts one user and password; others get 535 at once.
# usage: python3 smtp_server.py <mail dir> <port> <user> <password>
import os
import sys
import threading
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import SMTP, AuthResult, LoginPassword, syntax

mail_dir, port, user, password = sys.argv[1:5]


class Mailbox:
    async def handle_DATA(self, server, session, envelope):
        login = session.auth_data.login.decode() if isinstance(session.auth_data, LoginPassword) else ""
        path = os.path.join(mail_dir, f"{time.time_ns()}.eml")
        with open(path + ".tmp", "wb") as mail:
            mail.write(f"X-Authenticated-User: {login}\r\n".encode() + envelope.original_content)
        os.replace(path + ".tmp", path)
        return "250 Message accepted"


def authenticate(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login.decode() == user and auth_data.password.decode() == password
    return AuthResult(success=ok, handled=False, auth_data=auth_data)


class CaseInsensitiveAuthSmtp(SMTP):
    # Mechanism names ignore case (RFC 4954), and System.Net.Mail sends "AUTH login".
    @syntax("AUTH <mechanism>")
    async def smtp_AUTH(self, arg):
        mechanism, _, rest = (arg or "").partition(" ")
        return await super().smtp_AUTH(" ".join(filter(None, [mechanism.upper(), rest])))


class MailController(Controller):
    def factory(self):
        return CaseInsensitiveAuthSmtp(self.handler, **self.SMTP_kwargs)


MailController(Mailbox(), hostname="127.0.0.1", port=int(port), authenticator=authenticate,
               auth_require_tls=False, auth_required=True).start()
threading.Event().wait()
