# The FTP server of the tests: one user with full rights on one root folder, on 127.0.0.1.
# usage: python3 ftp_server.py <root> <port> <user> <password>
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

root, port, user, password = sys.argv[1:5]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, root, perm="elradfmwMT")
FTPHandler.authorizer = authorizer
FTPHandler.passive_ports = range(60000, 60200)
FTPServer(("127.0.0.1", int(port)), FTPHandler).serve_forever()
