#!/usr/bin/env python3
"""Stand-in for the ComfyUI image server (the local renderer behind the image tools) and its HTTP API.

It runs no diffusion model. It answers the endpoints ComfyImageGenClient calls, and /view:
  GET  /system_stats, /object_info, /history/{prompt_id}, /view?filename=&subfolder=&type=
  POST /upload/image (multipart: "image" file, "overwrite"), /prompt ({"prompt": graph, "client_id"})
A queued graph is checked as ComfyUI checks it (known node types, links to existing nodes, a
SaveImage output, LoadImage files present in input/) and then run in the background; /history
shows it once done, with its saved images or its execution error.

The image is computed from the graph: the text of the positive encode node (CLIPTextEncode
"text" or TextEncodeQwenImageEdit(Plus) "prompt") and the KSampler seed give colour bands, one
per word, over the size of the EmptySD3LatentImage node; for an edit the input image (a PNG
uploaded to input/) is scaled to that size and tinted band by band. Each image of the batch is
written as a PNG to output/ as "<filename_prefix>_NNNNN_.png", as SaveImage does.

Like ComfyUI its folder holds input/ and output/; the program finds the saved files by searching
its runtime folder (DataRoot/tools/image-gen) for output/, so that folder is this one.

Settings (environment variables):
  COMFYUI_LISTEN  host:port to listen on (default 127.0.0.1:8188; the program's port is fixed)
  COMFYUI_DIR     the install folder with input/ and output/ (default <repo>/.state/comfyui)
"""
import email.parser
import email.policy
import hashlib
import json
import os
import re
import struct
import sys
import threading
import uuid
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ROOT = os.path.abspath(os.path.join(os.path.dirname(__file__), "..", ".."))
BASE = os.path.abspath(os.environ.get("COMFYUI_DIR") or os.path.join(ROOT, ".state", "comfyui"))
INPUT = os.path.join(BASE, "input")
OUTPUT = os.path.join(BASE, "output")
LOCK = threading.Lock()
HISTORY = {}         # prompt_id -> history entry
NODES = ["UNETLoader", "UnetLoaderGGUF", "CLIPLoader", "CLIPLoaderGGUF", "VAELoader", "LoraLoaderModelOnly",
         "ModelSamplingAuraFlow", "CLIPTextEncode", "TextEncodeQwenImageEdit", "TextEncodeQwenImageEditPlus",
         "LoadImage", "EmptySD3LatentImage", "KSampler", "VAEDecode", "SaveImage"]
PASS_THROUGH = {"UNETLoader", "UnetLoaderGGUF", "CLIPLoader", "CLIPLoaderGGUF", "VAELoader",
                "LoraLoaderModelOnly", "ModelSamplingAuraFlow"}


# ---- PNG
def png_write(path, width, rows):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    raw = b"".join(b"\x00" + r for r in rows)
    data = (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, len(rows), 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw, 6)) + chunk(b"IEND", b""))
    with open(path, "wb") as f:
        f.write(data)


def png_read(path):
    """8-bit, non-interlaced grey/RGB/grey+alpha/RGBA PNG -> (width, height, RGB rows)."""
    with open(path, "rb") as f:
        data = f.read()
    if data[:8] != b"\x89PNG\r\n\x1a\n":
        raise ValueError("not a PNG image")
    pos, idat, ihdr = 8, b"", None
    while pos < len(data):
        n, kind = struct.unpack(">I4s", data[pos:pos + 8])
        body = data[pos + 8:pos + 8 + n]
        if kind == b"IHDR":
            ihdr = struct.unpack(">IIBBBBB", body)
        elif kind == b"IDAT":
            idat += body
        pos += 12 + n
    w, h, depth, ctype, _, _, interlace = ihdr
    channels = {0: 1, 2: 3, 4: 2, 6: 4}.get(ctype)
    if depth != 8 or channels is None or interlace:
        raise ValueError(f"unsupported PNG (depth {depth}, colour type {ctype}, interlace {interlace})")
    raw, stride, prev, rows = zlib.decompress(idat), w * channels, bytearray(w * channels), []
    for y in range(h):
        ftype, line = raw[y * (stride + 1)], bytearray(raw[y * (stride + 1) + 1:(y + 1) * (stride + 1)])
        for i in range(stride) if ftype else ():
            a = line[i - channels] if i >= channels else 0
            b, c = prev[i], prev[i - channels] if i >= channels else 0
            if ftype == 1:
                line[i] = (line[i] + a) & 255
            elif ftype == 2:
                line[i] = (line[i] + b) & 255
            elif ftype == 3:
                line[i] = (line[i] + (a + b) // 2) & 255
            else:
                p = a + b - c
                pa, pb, pc = abs(p - a), abs(p - b), abs(p - c)
                line[i] = (line[i] + (a if pa <= pb and pa <= pc else b if pb <= pc else c)) & 255
        prev = line
        if channels == 3:
            rows.append(bytes(line))
        else:
            grey = line[0::channels]
            rgb = bytearray(w * 3)
            if channels >= 3:
                rgb[0::3], rgb[1::3], rgb[2::3] = line[0::channels], line[1::channels], line[2::channels]
            else:
                rgb[0::3] = rgb[1::3] = rgb[2::3] = grey
            rows.append(bytes(rgb))
    return w, h, rows


# ---- rendering
def bands(text, seed):
    """One colour per word of the prompt (Han characters count one each), mixed with the seed."""
    words = re.findall(r"[\u3400-\u9fff]|[^\W\u3400-\u9fff]+", (text or "").lower()) or [""]
    return [hashlib.sha256(f"{seed}:{w}".encode()).digest()[:3] for w in words]


def render(text, seed, width, height, source):
    colours = bands(text, seed)
    rows = []
    if source is None:
        flat = [c * width for c in colours]
        for y in range(height):
            rows.append(flat[y * len(colours) // height])
        return rows
    sw, sh, srows = source
    xs = [x * sw // width * 3 for x in range(width)]
    tables = [bytes((v * 3 + sum(c) // 3) // 4 for v in range(256)) for c in colours]
    scaled = {}
    for y in range(height):
        sy = y * sh // height
        if sy not in scaled:
            r = srows[sy]
            scaled[sy] = b"".join(r[i:i + 3] for i in xs)
        rows.append(scaled[sy].translate(tables[y * len(colours) // height]))
    return rows


# ---- graph
def check(graph):
    """ComfyUI's checks before queueing: returns (error, node_errors) or (None, None)."""
    if not isinstance(graph, dict) or not graph:
        return {"type": "invalid_prompt", "message": "Cannot execute because the prompt is empty."}, {}
    node_errors = {}
    for nid, node in graph.items():
        cls = (node or {}).get("class_type")
        if cls not in NODES:
            return {"type": "invalid_prompt", "message": f"Cannot execute because node {cls} does not exist.",
                    "details": f"Node ID '#{nid}'"}, {}
        errs = []
        for name, value in (node.get("inputs") or {}).items():
            if isinstance(value, list) and len(value) == 2 and str(value[0]) not in graph:
                errs.append({"type": "bad_linked_input", "message": f"{name} links to missing node {value[0]}"})
        if cls == "LoadImage" and not os.path.isfile(os.path.join(INPUT, str(node["inputs"].get("image", "")))):
            errs.append({"type": "custom_validation_failed", "message": f"Invalid image file: {node['inputs'].get('image')}"})
        if errs:
            node_errors[nid] = {"errors": errs, "class_type": cls}
    if not any(n["class_type"] == "SaveImage" for n in graph.values()):
        return {"type": "prompt_no_outputs", "message": "Prompt has no outputs"}, {}
    if node_errors:
        return {"type": "prompt_outputs_failed_validation", "message": "Prompt outputs failed validation"}, node_errors
    return None, None


def execute(graph):
    """Runs every SaveImage node; returns ComfyUI's "outputs" map."""
    memo = {}

    def value(link):
        nid = str(link[0])
        if nid not in memo:
            memo[nid] = run_node(graph[nid])
        return memo[nid]

    def inp(node, name, default=None):
        v = (node.get("inputs") or {}).get(name, default)
        return value(v) if isinstance(v, list) and len(v) == 2 else v

    def run_node(node):
        cls = node["class_type"]
        if cls in PASS_THROUGH:
            return cls
        if cls == "CLIPTextEncode":
            return {"text": inp(node, "text", ""), "image": None}
        if cls.startswith("TextEncodeQwenImageEdit"):
            image = inp(node, "image") or inp(node, "image1")
            return {"text": inp(node, "prompt", ""), "image": image}
        if cls == "LoadImage":
            return png_read(os.path.join(INPUT, str(inp(node, "image"))))
        if cls == "EmptySD3LatentImage":
            return {"width": int(inp(node, "width", 1024)), "height": int(inp(node, "height", 1024)),
                    "batch": max(1, int(inp(node, "batch_size", 1)))}
        if cls == "KSampler":
            pos, latent, seed = inp(node, "positive"), inp(node, "latent_image"), int(inp(node, "seed", 0))
            return [(latent["width"], render(pos["text"], seed + b, latent["width"], latent["height"], pos["image"]))
                    for b in range(latent["batch"])]
        if cls == "VAEDecode":
            return inp(node, "samples")
        raise ValueError(f"node {cls} cannot be run")

    outputs = {}
    for nid, node in graph.items():
        if node["class_type"] != "SaveImage":
            continue
        prefix = str((node.get("inputs") or {}).get("filename_prefix") or "ComfyUI")
        saved = []
        for width, rows in inp(node, "images"):
            with LOCK:
                taken = [int(m.group(1)) for f in os.listdir(OUTPUT)
                         if (m := re.match(re.escape(prefix) + r"_(\d{5})_\.png$", f))]
                name = f"{prefix}_{max(taken, default=0) + 1:05d}_.png"
                png_write(os.path.join(OUTPUT, name), width, rows)
            saved.append({"filename": name, "subfolder": "", "type": "output"})
        outputs[nid] = {"images": saved}
    return outputs


def run_prompt(prompt_id, number, graph):
    try:
        outputs = execute(graph)
        status = {"status_str": "success", "completed": True,
                  "messages": [["execution_start", {"prompt_id": prompt_id}], ["execution_success", {"prompt_id": prompt_id}]]}
    except Exception as e:  # ComfyUI records failures in /history, not as HTTP errors
        outputs = {}
        status = {"status_str": "error", "completed": False,
                  "messages": [["execution_start", {"prompt_id": prompt_id}],
                               ["execution_error", {"prompt_id": prompt_id, "exception_type": type(e).__name__,
                                                    "exception_message": str(e)}]]}
    with LOCK:
        HISTORY[prompt_id] = {"prompt": [number, prompt_id, graph, {}, list(outputs)], "outputs": outputs, "status": status}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    number = 0

    def log_message(self, fmt, *args):
        pass

    def send_bytes(self, data, ctype, code=200):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def send_json(self, obj, code=200):
        self.send_bytes(json.dumps(obj).encode(), "application/json", code)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n else b""

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/system_stats":
            self.send_json({"system": {"os": os.name, "comfyui_version": "stand-in", "python_version": sys.version},
                            "devices": [{"name": "cpu", "type": "cpu", "index": 0}]})
        elif url.path == "/object_info":
            self.send_json({n: {"name": n, "display_name": n, "category": "stand-in", "output_node": n == "SaveImage"}
                            for n in NODES})
        elif url.path.startswith("/history/"):
            pid = url.path[len("/history/"):]
            with LOCK:
                entry = HISTORY.get(pid)
            self.send_json({pid: entry} if entry else {})
        elif url.path == "/view":
            q = {k: v[0] for k, v in parse_qs(url.query).items()}
            folder = {"output": OUTPUT, "input": INPUT}.get(q.get("type", "output"))
            name = os.path.basename(q.get("filename", ""))
            path = os.path.join(folder or "", os.path.normpath(q.get("subfolder", "")).lstrip("./"), name) if folder else ""
            if not name or not os.path.isfile(path) or not os.path.abspath(path).startswith(folder):
                return self.send_bytes(b"", "text/plain", 404)
            with open(path, "rb") as f:
                self.send_bytes(f.read(), "image/png")
        else:
            self.send_bytes(b"404: Not Found", "text/plain", 404)

    def do_POST(self):
        if self.path == "/prompt":
            try:
                req = json.loads(self.body() or b"{}")
            except json.JSONDecodeError as e:
                return self.send_json({"error": {"type": "invalid_prompt", "message": str(e)}, "node_errors": {}}, 400)
            graph = req.get("prompt")
            error, node_errors = check(graph)
            if error:
                return self.send_json({"error": error, "node_errors": node_errors}, 400)
            with LOCK:
                Handler.number += 1
                number = Handler.number
            pid = str(uuid.uuid4())
            threading.Thread(target=run_prompt, args=(pid, number, graph), daemon=True).start()
            self.send_json({"prompt_id": pid, "number": number, "node_errors": {}})
        elif self.path == "/upload/image":
            raw = self.body()
            msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
                b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + raw)
            fields = {p.get_param("name", header="content-disposition"): p for p in msg.iter_parts()} if msg.is_multipart() else {}
            image = fields.get("image")
            if image is None or not image.get_filename():
                return self.send_bytes(b"", "text/plain", 400)
            overwrite = (fields["overwrite"].get_content().strip().lower() == "true") if "overwrite" in fields else False
            name = os.path.basename(image.get_filename())
            stem, ext = os.path.splitext(name)
            with LOCK:
                i = 1
                while not overwrite and os.path.exists(os.path.join(INPUT, name)):
                    name, i = f"{stem} ({i}){ext}", i + 1
                with open(os.path.join(INPUT, name), "wb") as f:
                    f.write(image.get_payload(decode=True))
            self.send_json({"name": name, "subfolder": "", "type": "input"})
        else:
            self.send_bytes(b"404: Not Found", "text/plain", 404)


def main():
    host, _, port = (os.environ.get("COMFYUI_LISTEN") or "127.0.0.1:8188").partition(":")
    os.makedirs(INPUT, exist_ok=True)
    os.makedirs(OUTPUT, exist_ok=True)
    server = ThreadingHTTPServer((host or "127.0.0.1", int(port or 8188)), Handler)
    server.daemon_threads = True
    server.serve_forever()


if __name__ == "__main__":
    main()
