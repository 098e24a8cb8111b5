"""STAND-IN for Cartographer, the outside ML locate server; it sees nothing on the screenshot.

It serves POST /locate as CartographerClient sends it (multipart form-data with `screenshot`,
a PNG, `label`, and an optional `active_window_title`) and answers from labels.json beside it:
a label listed there (case-insensitive) is FOUND at its box, any other is NOT_FOUND. Boxes are
bitmap pixels of the screenshot, as the real server answers them.

    python3 stubs/cartographer/server.py 8000
"""
import json
import sys
from email.parser import BytesParser
from email.policy import HTTP
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path

LABELS = json.loads((Path(__file__).parent / "labels.json").read_text(encoding="utf-8"))["labels"]
PNG_SIGNATURE = b"\x89PNG\r\n\x1a\n"


def form_fields(content_type, body):
    """The parts of a multipart/form-data body, by field name, as bytes."""
    message = BytesParser(policy=HTTP).parsebytes(
        b"Content-Type: " + content_type.encode("latin-1") + b"\r\n\r\n" + body)
    if not message.is_multipart():
        return {}
    return {part.get_param("name", header="content-disposition"): part.get_payload(decode=True)
            for part in message.iter_parts()}


def locate(label):
    for entry in LABELS:
        if entry["label"].casefold() == label.casefold():
            match = {"label": entry["label"], "bbox": entry["bbox"], "score": entry["score"]}
            return {"found": True, "status": "FOUND", "method": "stand-in label table",
                    "resolved_label": entry["label"], "score": entry["score"],
                    "bbox": entry["bbox"], "top_matches": [match]}
    return {"found": False, "status": "NOT_FOUND", "method": "stand-in label table",
            "resolved_label": None, "score": None, "bbox": None, "top_matches": []}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/locate":
            return self.answer(404, {"error": f"no route {self.path}"})
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        fields = form_fields(self.headers.get("Content-Type", ""), body)
        screenshot = fields.get("screenshot") or b""
        label = (fields.get("label") or b"").decode("utf-8").strip()
        if not screenshot.startswith(PNG_SIGNATURE):
            return self.answer(400, {"error": "the screenshot part is missing or is not a PNG"})
        if not label:
            return self.answer(400, {"error": "the label part is missing or empty"})
        self.answer(200, locate(label))

    def answer(self, status, payload):
        data = json.dumps(payload).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8000
    print(f"Cartographer stand-in on http://127.0.0.1:{port}", file=sys.stderr)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
