# Test helper: an FTPS (explicit TLS) server over a folder, for the FTPS test.
# Usage: ftps_server.py PORT ROOT CERTFILE KEYFILE
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, root, certfile, keyfile = sys.argv[1:5]
authorizer = DummyAuthorizer()
authorizer.add_anonymous(root)
TLS_FTPHandler.authorizer = authorizer
TLS_FTPHandler.certfile = certfile
TLS_FTPHandler.keyfile = keyfile
FTPServer(("127.0.0.1", int(port)), TLS_FTPHandler).serve_forever()
