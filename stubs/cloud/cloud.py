# Stand-in for the cloud that serves new versions of the server and of the PC program (not part of
# the server). It answers from the files of a folder: server-version.txt and agent-version.txt (the
# version, as plain text), and server-<version>.zip and agent-<version>.zip (the packages).
# Usage: python3 stubs/cloud/cloud.py <folder> <port>
import http.server, os, sys

folder, port = sys.argv[1], int(sys.argv[2])

class Cloud(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name = {"/api/server-version": "server-version.txt", "/api/agent-version": "agent-version.txt"}.get(self.path)
        for kind in ("server", "agent"):
            if self.path.startswith(f"/api/{kind}-package/"):
                name = f"{kind}-{self.path.rsplit('/', 1)[1]}.zip"
        path = os.path.join(folder, name or "")
        if not name or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

http.server.ThreadingHTTPServer(("127.0.0.1", port), Cloud).serve_forever()
