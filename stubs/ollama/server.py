#!/usr/bin/env python3
"""Stand-in for an Ollama server (the local LLM host) and its REST API.

It runs no model. It answers the endpoints WslContainerd.Ollama calls, computing every answer
from the request:
  GET  /api/version, /api/tags, /api/ps
  POST /api/show, /api/pull (streamed progress lines), /api/create, /api/generate, /api/chat,
       /api/embed
  DELETE /api/delete
Models (manifests and blobs, in Ollama's own folder layout) are kept in a folder; loaded models
(/api/ps) are kept in the process.

- generate/chat: unless a reply is queued, the answer is derived from the prompt (the last user
  message for chat): "<model>: <prompt words, in reverse order>", cut to options.num_predict
  tokens (done_reason "length") else done_reason "stop". With "think": true a thinking text
  derived from the prompt comes first.
- audio: a WAV handed in as an image (the speech-to-text call: chat's user message "images", or
  generate's "images") is answered with its transcript, which Debian's pocketsphinx (US English
  model) makes from the audio, resampled to 16 kHz mono.
- embed: words (each Han character counts as one) of the text are hashed into a vector of the
  request's "dimensions" (768 when none is asked), then L2-normalised; the same text gives the
  same vector, different texts give different ones.
- pull: any well-formed name can be pulled; its size is derived from the name.

Test hook (not part of Ollama's API):
  POST /_stub/next-reply {"reply": "...", "thinking": "..." (optional), "model": "..." (optional)}
  queues the answer of the next generate/chat call (for that model, if given).

Settings (environment variables):
  OLLAMA_HOST         host:port to listen on (default 127.0.0.1:11434)
  OLLAMA_MODELS       models folder (default <repo>/.state/ollama/models)
"""
import array
import base64
import hashlib
import io
import json
import math
import os
import re
import subprocess
import tempfile
import threading
import time
import wave
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = os.path.abspath(os.path.join(os.path.dirname(__file__), "..", ".."))
MODELS = os.environ.get("OLLAMA_MODELS") or os.path.join(ROOT, ".state", "ollama", "models")
VERSION = "0.12.6"
DEFAULT_DIM = 768
LOCK = threading.Lock()
LOADED = {}          # model name -> {"since": t, "size": bytes}
REPLIES = []         # queued replies
NAME_RE = re.compile(r"^[a-z0-9][a-z0-9._-]*(/[a-z0-9][a-z0-9._-]*)?(:[A-Za-z0-9][A-Za-z0-9._-]*)?$")
TOKEN_RE = re.compile(r"[\u3400-\u9fff]|[^\s\u3400-\u9fff]+\s*|\s+")


def now_iso():
    return datetime.now(timezone.utc).isoformat()


def normalize(name):
    name = (name or "").strip()
    if name and ":" not in name.rsplit("/", 1)[-1]:
        name += ":latest"
    return name


def manifest_path(name):
    repo, tag = name.rsplit(":", 1)
    parts = repo.split("/")
    if len(parts) == 1:
        parts = ["library"] + parts
    return os.path.join(MODELS, "manifests", "registry.ollama.ai", *parts, tag)


def list_models():
    base = os.path.join(MODELS, "manifests", "registry.ollama.ai")
    out = []
    for dirpath, _, files in os.walk(base):
        for tag in files:
            rel = os.path.relpath(dirpath, base).split(os.sep)
            if rel[0] == "library":
                rel = rel[1:]
            name = "/".join(rel) + ":" + tag
            out.append((name, os.path.join(dirpath, tag)))
    return sorted(out)


def read_manifest(name):
    path = manifest_path(name)
    if not os.path.isfile(path):
        return None
    with open(path, encoding="utf-8") as f:
        return json.load(f)


def write_model(name, size, extra):
    """Writes a small blob and a manifest whose layer carries the model's nominal size."""
    config = json.dumps({"model": name, **extra}, sort_keys=True).encode()
    digest = hashlib.sha256(config).hexdigest()
    blobs = os.path.join(MODELS, "blobs")
    os.makedirs(blobs, exist_ok=True)
    with open(os.path.join(blobs, "sha256-" + digest), "wb") as f:
        f.write(config)
    manifest = {"schemaVersion": 2, "layers": [{"digest": "sha256:" + digest, "size": size,
                "mediaType": "application/vnd.ollama.image.model"}], "sydario_stub": extra}
    path = manifest_path(name)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as f:
        json.dump(manifest, f)
    return manifest


def model_size(manifest):
    return sum(layer.get("size", 0) for layer in manifest.get("layers", []))


def tokens(text):
    return [t for t in TOKEN_RE.findall(text or "") if t]


def derived_reply(model, prompt):
    words = (prompt or "").split()
    body = " ".join(reversed(words[-40:])) if words else "(empty)"
    return f"{model}: {body}"


def audio_of(images):
    """The first image that is a WAV file, as bytes; None when there is none."""
    for b64 in images or []:
        try:
            data = base64.b64decode(b64)
        except (ValueError, TypeError):
            continue
        if data[:4] == b"RIFF" and data[8:12] == b"WAVE":
            return data
    return None


def transcribe(wav_bytes):
    """Speech to text by pocketsphinx, after turning the WAV into 16 kHz 16-bit mono."""
    with wave.open(io.BytesIO(wav_bytes)) as w:
        ch, width, rate, frames = w.getnchannels(), w.getsampwidth(), w.getframerate(), w.readframes(w.getnframes())
    if width != 2:
        return ""
    samples = memoryview(frames).cast("h")
    mono = [sum(samples[i:i + ch]) // ch for i in range(0, len(samples) - ch + 1, ch)]
    n = len(mono) * 16000 // rate
    out = []
    for i in range(n):
        x = i * rate / 16000
        j = int(x)
        a, b = mono[j], mono[min(j + 1, len(mono) - 1)]
        out.append(int(a + (b - a) * (x - j)))
    with tempfile.NamedTemporaryFile(suffix=".wav") as f:
        with wave.open(f.name, "wb") as o:
            o.setnchannels(1)
            o.setsampwidth(2)
            o.setframerate(16000)
            o.writeframes(array.array("h", out).tobytes())
        done = subprocess.run(["pocketsphinx_continuous", "-infile", f.name, "-logfn", "/dev/null"],
                              capture_output=True, text=True)
    return " ".join(done.stdout.split())


def embed(text, dim):
    vec = [0.0] * dim
    for word in re.findall(r"[\u3400-\u9fff]|[^\W\u3400-\u9fff]+", (text or "").lower()):
        h = hashlib.sha256(word.encode()).digest()
        idx = int.from_bytes(h[:4], "little") % dim
        vec[idx] += 1.0 if h[4] & 1 else -1.0
    norm = math.sqrt(sum(v * v for v in vec))
    return [v / norm for v in vec] if norm else vec


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    # ---- plumbing
    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n) if n else b""
        return json.loads(raw) if raw.strip() else {}

    def send_json(self, obj, code=200):
        data = json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def start_stream(self):
        self.send_response(200)
        self.send_header("Content-Type", "application/x-ndjson")
        self.send_header("Transfer-Encoding", "chunked")
        self.end_headers()

    def chunk(self, obj):
        data = (json.dumps(obj) + "\n").encode()
        self.wfile.write(b"%x\r\n%s\r\n" % (len(data), data))
        self.wfile.flush()

    def end_stream(self):
        self.wfile.write(b"0\r\n\r\n")
        self.wfile.flush()

    def not_found(self, name):
        self.send_json({"error": f"model '{name}' not found"}, 404)

    # ---- routes
    def do_GET(self):
        if self.path == "/api/version":
            self.send_json({"version": VERSION})
        elif self.path == "/api/tags":
            models = []
            with LOCK:
                for name, path in list_models():
                    manifest = read_manifest(name)
                    models.append({
                        "name": name, "model": name,
                        "modified_at": datetime.fromtimestamp(os.path.getmtime(path), timezone.utc).isoformat(),
                        "size": model_size(manifest), "digest": hashlib.sha256(json.dumps(manifest).encode()).hexdigest(),
                        "details": {"format": "gguf", "family": name.split(":")[0].split("/")[-1]}})
            self.send_json({"models": models})
        elif self.path == "/api/ps":
            with LOCK:
                models = [{"name": n, "model": n, "size": v["size"], "size_vram": v["size"],
                           "expires_at": now_iso()} for n, v in LOADED.items()]
            self.send_json({"models": models})
        else:
            self.send_json({"error": "not found"}, 404)

    def do_DELETE(self):
        if self.path != "/api/delete":
            return self.send_json({"error": "not found"}, 404)
        req = self.body()
        name = normalize(req.get("model") or req.get("name"))
        with LOCK:
            path = manifest_path(name) if name else ""
            if not name or not os.path.isfile(path):
                return self.not_found(req.get("model") or req.get("name"))
            manifest = read_manifest(name)
            os.remove(path)
            parent = os.path.dirname(path)
            while parent != MODELS and not os.listdir(parent):
                os.rmdir(parent)
                parent = os.path.dirname(parent)
            used = {l["digest"] for n, _ in list_models() for l in read_manifest(n).get("layers", [])}
            for layer in manifest.get("layers", []):
                blob = os.path.join(MODELS, "blobs", layer["digest"].replace(":", "-"))
                if layer["digest"] not in used and os.path.isfile(blob):
                    os.remove(blob)
            LOADED.pop(name, None)
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def do_POST(self):
        try:
            req = self.body()
        except json.JSONDecodeError as e:
            return self.send_json({"error": f"invalid JSON: {e}"}, 400)
        route = {
            "/api/show": self.show, "/api/pull": self.pull, "/api/create": self.create,
            "/api/generate": self.generate, "/api/chat": self.chat, "/api/embed": self.embed,
            "/_stub/next-reply": self.next_reply,
        }.get(self.path)
        if route is None:
            return self.send_json({"error": "not found"}, 404)
        route(req)

    def show(self, req):
        raw = req.get("model") or req.get("name")
        name = normalize(raw)
        with LOCK:
            manifest = read_manifest(name) if name else None
        if manifest is None:
            return self.not_found(raw)
        self.send_json({
            "modelfile": manifest.get("sydario_stub", {}).get("modelfile", f"FROM {name}\n"),
            "details": {"format": "gguf", "family": name.split(":")[0].split("/")[-1]},
            "modified_at": now_iso()})

    def pull(self, req):
        raw = (req.get("model") or req.get("name") or "").strip()
        name = normalize(raw)
        if not NAME_RE.match(name):
            return self.send_json({"error": f"pull model manifest: invalid model name '{raw}'"}, 400)
        size = 20_000_000 + int(hashlib.sha256(name.encode()).hexdigest()[:6], 16) * 10
        digest = "sha256:" + hashlib.sha256(("layer:" + name).encode()).hexdigest()
        self.start_stream()
        self.chunk({"status": "pulling manifest"})
        for i in range(1, 6):
            self.chunk({"status": f"pulling {digest[7:19]}", "digest": digest, "total": size,
                        "completed": size * i // 5})
            time.sleep(0.01)
        self.chunk({"status": "verifying sha256 digest"})
        self.chunk({"status": "writing manifest"})
        with LOCK:
            write_model(name, size, {"source": "pull"})
        self.chunk({"status": "success"})
        self.end_stream()

    def create(self, req):
        raw = (req.get("model") or req.get("name") or "").strip()
        name = normalize(raw)
        if not NAME_RE.match(name):
            return self.send_json({"error": f"invalid model name '{raw}'"}, 400)
        modelfile = req.get("modelfile") or ""
        base = req.get("from") or next((l[5:].strip() for l in modelfile.splitlines()
                                        if l.upper().startswith("FROM ")), "")
        if not base:
            return self.send_json({"error": "neither 'from' nor a FROM line was given"}, 400)
        base_path = base.strip('"')
        with LOCK:
            parent = read_manifest(normalize(base_path)) if NAME_RE.match(normalize(base_path)) else None
            if parent is not None:
                size = model_size(parent)
            elif os.path.isfile(base_path):
                size = os.path.getsize(base_path)
            else:
                return self.send_json({"error": f"base '{base}' is neither a model nor a file"}, 400)
            write_model(name, size, {"source": "create", "from": base,
                                     "modelfile": modelfile or f"FROM {base}\n"})
        self.start_stream()
        for status in ("parsing modelfile", "creating model layer", "writing manifest", "success"):
            self.chunk({"status": status})
        self.end_stream()

    def load(self, name):
        """Marks the model loaded; returns the load time in ns (0 when it already was)."""
        with LOCK:
            manifest = read_manifest(name)
            if manifest is None:
                return None
            if name in LOADED:
                return 0
            LOADED[name] = {"since": time.time(), "size": model_size(manifest)}
            return 1_000_000 + model_size(manifest) // 20

    def take_reply(self, model):
        with LOCK:
            for i, r in enumerate(REPLIES):
                if not r.get("model") or normalize(r["model"]) == model:
                    return REPLIES.pop(i)
        return None

    def answer(self, req, prompt, audio=None):
        """Shared by generate and chat: (done_reason, answer) or ("missing"|"unload", None)."""
        raw = req.get("model") or ""
        name = normalize(raw)
        keep_alive = req.get("keep_alive")
        if keep_alive in (0, "0", "0s") and not prompt:
            with LOCK:
                LOADED.pop(name, None)
            return "unload", None
        load_ns = self.load(name)
        if load_ns is None:
            return "missing", None
        if keep_alive in (0, "0", "0s"):
            with LOCK:
                LOADED.pop(name, None)
        queued = self.take_reply(name)
        reply = queued["reply"] if queued else transcribe(audio) if audio else derived_reply(raw, prompt)
        thinking = ""
        if req.get("think"):
            thinking = (queued or {}).get("thinking") or f"The request has {len(tokens(prompt))} tokens; answering."
        limit = (req.get("options") or {}).get("num_predict")
        toks = tokens(reply)
        reason = "stop"
        if isinstance(limit, int) and limit >= 0 and len(toks) > limit:
            toks, reason = toks[:limit], "length"
        return reason, {"tokens": toks, "thinking": thinking, "load": load_ns,
                        "prompt_tokens": len(tokens(prompt))}

    def finish_fields(self, reason, a):
        return {"done": True, "done_reason": reason, "total_duration": a["load"] + 2_000_000,
                "load_duration": a["load"], "prompt_eval_count": a["prompt_tokens"],
                "prompt_eval_duration": 1_000 * max(1, a["prompt_tokens"]),
                "eval_count": len(a["tokens"]), "eval_duration": 10_000 * max(1, len(a["tokens"]))}

    def generate(self, req):
        prompt = req.get("prompt") or ""
        reason, a = self.answer(req, prompt, audio_of(req.get("images")))
        model = req.get("model")
        if reason == "missing":
            return self.not_found(model)
        if reason == "unload":
            return self.send_json({"model": model, "created_at": now_iso(), "response": "",
                                   "done": True, "done_reason": "unload"})
        if not req.get("stream", True):
            out = {"model": model, "created_at": now_iso(), "response": "".join(a["tokens"])}
            if a["thinking"]:
                out["thinking"] = a["thinking"]
            out.update(self.finish_fields(reason, a))
            return self.send_json(out)
        self.start_stream()
        for t in tokens(a["thinking"]):
            self.chunk({"model": model, "created_at": now_iso(), "response": "", "thinking": t, "done": False})
        for t in a["tokens"]:
            self.chunk({"model": model, "created_at": now_iso(), "response": t, "done": False})
        last = {"model": model, "created_at": now_iso(), "response": ""}
        last.update(self.finish_fields(reason, a))
        self.chunk(last)
        self.end_stream()

    def chat(self, req):
        messages = req.get("messages") or []
        user = next((m for m in reversed(messages) if m.get("role") == "user"), {})
        prompt = user.get("content") or ""
        reason, a = self.answer(req, prompt, audio_of(user.get("images")))
        model = req.get("model")
        if reason == "missing":
            return self.not_found(model)
        if reason == "unload":
            return self.send_json({"model": model, "created_at": now_iso(),
                                   "message": {"role": "assistant", "content": ""}, "done": True,
                                   "done_reason": "unload"})
        if not req.get("stream", True):
            msg = {"role": "assistant", "content": "".join(a["tokens"])}
            if a["thinking"]:
                msg["thinking"] = a["thinking"]
            out = {"model": model, "created_at": now_iso(), "message": msg}
            out.update(self.finish_fields(reason, a))
            return self.send_json(out)
        self.start_stream()
        for t in tokens(a["thinking"]):
            self.chunk({"model": model, "created_at": now_iso(),
                        "message": {"role": "assistant", "content": "", "thinking": t}, "done": False})
        for t in a["tokens"]:
            self.chunk({"model": model, "created_at": now_iso(),
                        "message": {"role": "assistant", "content": t}, "done": False})
        last = {"model": model, "created_at": now_iso(), "message": {"role": "assistant", "content": ""}}
        last.update(self.finish_fields(reason, a))
        self.chunk(last)
        self.end_stream()

    def embed(self, req):
        raw = req.get("model") or ""
        if self.load(normalize(raw)) is None:
            return self.not_found(raw)
        inputs = req.get("input")
        inputs = [inputs] if isinstance(inputs, str) else (inputs or [])
        dim = req.get("dimensions")
        dim = dim if isinstance(dim, int) and dim > 0 else DEFAULT_DIM
        self.send_json({"model": raw, "embeddings": [embed(t, dim) for t in inputs]})

    def next_reply(self, req):
        if not isinstance(req.get("reply"), str):
            return self.send_json({"error": "'reply' (string) is required"}, 400)
        with LOCK:
            REPLIES.append({"reply": req["reply"], "thinking": req.get("thinking"), "model": req.get("model")})
            queued = len(REPLIES)
        self.send_json({"queued": queued})


def main():
    host, _, port = (os.environ.get("OLLAMA_HOST") or "127.0.0.1:11434").replace("http://", "").rstrip("/").partition(":")
    os.makedirs(MODELS, exist_ok=True)
    server = ThreadingHTTPServer((host or "127.0.0.1", int(port or 11434)), Handler)
    server.daemon_threads = True
    server.serve_forever()


if __name__ == "__main__":
    main()
