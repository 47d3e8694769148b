#!/usr/bin/env python3
# Stand-in for the outside SMTP server that MessageSender sends mail through; for tests only.
# It accepts the login MailKit sends (any user name and password) over plain SMTP and keeps each
# message as a .eml file in the folder named by the first argument. Port: second argument.
# Built on Debian's python3-aiosmtpd.
import pathlib
import sys
import time
import uuid

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

folder = pathlib.Path(sys.argv[1])
port = int(sys.argv[2]) if len(sys.argv) > 2 else 2525


class KeepMessages:
    async def handle_DATA(self, server, session, envelope):
        (folder / f"{uuid.uuid4().hex}.eml").write_bytes(envelope.original_content)
        return "250 Message accepted"


def accept_login(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=isinstance(auth_data, LoginPassword))


folder.mkdir(parents=True, exist_ok=True)
controller = Controller(KeepMessages(), hostname="127.0.0.1", port=port,
                        authenticator=accept_login, auth_require_tls=False)
controller.start()
while True:
    time.sleep(3600)
