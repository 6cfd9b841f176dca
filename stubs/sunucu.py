#!/usr/bin/env python3
"""Stand-in for the program's servers (not the real services), for use on this machine only.

Start: python3 stubs/sunucu.py [port] [state file]; then run the program with
QUARITRO_SUNUCU=http://127.0.0.1:<port>, which sends each request to /<host>/<path> here.
Customer records, trial starts, renewal requests and settings requests are kept in the state
file (JSON, reread on every request, so it can be edited while the server runs). Packages and the
central settings come from veri.json beside this file. The licence server always refuses, and the
billing endpoint never marks anything paid.
"""
import hashlib, json, os, re, sys, time, uuid
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse, parse_qs

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
STATE = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "durum.json")
DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "veri.json")
TRIAL_DAYS = 15
PRODUCT = "BO-000001"


def load():
    try:
        with open(STATE, encoding="utf-8") as f:
            s = json.load(f)
    except (OSError, ValueError):
        s = {}
    for k, v in (("customers", {}), ("renewals", {}), ("product", {"enabled": True, "message": ""}),
                 ("settings_requests", {}), ("settings_replies", {})):
        s.setdefault(k, v)
    return s


def save(s):
    tmp = STATE + ".tmp"
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(s, f, ensure_ascii=False, indent=1)
    os.replace(tmp, STATE)


def data():
    with open(DATA, encoding="utf-8") as f:
        return json.load(f)


def invalid_field(c):
    """Names the first customer field that is empty or malformed, or None."""
    for key in ("company", "contact", "phone"):
        if not isinstance(c.get(key), str) or not c[key].strip():
            return key
    if not re.fullmatch(r"\+?[0-9 ()-]{10,20}", c["phone"]) or len(re.sub(r"\D", "", c["phone"])) < 10:
        return "phone"
    for key in ("email", "location"):
        if c.get(key) is not None and not isinstance(c.get(key), str):
            return key
    if c.get("email") and not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", c["email"]):
        return "email"
    return None


def identity_ok(c):
    return (c.get("product") == PRODUCT and isinstance(c.get("device"), str)
            and re.fullmatch(r"[0-9A-F]{64}", c["device"]) is not None
            and isinstance(c.get("request_id"), str) and re.fullmatch(r"[a-f0-9]{32}", c["request_id"]) is not None)


def registered(s, body):
    """The customer record of a request: by its request id, on the same device."""
    c = s["customers"].get(body.get("device") or "")
    return c if c and c.get("request_id") == body.get("request_id") else None


def quote(p):
    return hashlib.sha256(f"{p['id']}|{p['days']}|{p['price_cents']}".encode()).hexdigest()[:16]


def customer_api(s, body, trial):
    if not identity_ok(body):
        return 400, {"status": "invalid_data"}
    bad = invalid_field(body)
    if bad:
        return 400, {"status": "invalid_field", "field": bad}
    now = int(time.time())
    c = s["customers"].setdefault(body["device"], {"first_seen": now})
    if c.get("request_id") not in (None, body["request_id"]) and not trial:
        return 409, {"status": "conflict"}
    c.update({k: body.get(k) for k in ("request_id", "company", "contact", "phone", "email", "location")})
    if not trial:
        c["received"] = now
        return 200, {"status": "received"}
    start = c["first_seen"]
    end = start + TRIAL_DAYS * 86400
    decision = "demo_active" if now < end else "demo_expired"
    return 200, {"api_version": 16, "demo_decision": decision, "demo_allowed": decision == "demo_active",
                 "paid_license_exists": False, "demo_start": start, "demo_end": end, "server_time": now}


def renewal_api(s, body):
    c = registered(s, body)
    if not c or body.get("product") != PRODUCT:
        return 403, {"status": "forbidden"}
    packages = [dict(p, quote=quote(p)) for p in data()["packages"]]
    pending = s["renewals"].get(body["device"])
    if body.get("action") == "list":
        return 200, {"pending": pending is not None, "packages": packages, "first_sale": True,
                     "banks": data().get("banks", [])}
    if body.get("action") != "submit":
        return 400, {"status": "invalid_data"}
    if pending:
        return 409, {"message": "Onay bekleyen bir talebiniz zaten var."}
    chosen = next((p for p in packages if p["id"] == body.get("package_id")), None)
    if not chosen or chosen["quote"] != body.get("quote"):
        return 409, {"message": "Paket bilgisi değişmiş. Paketleri tekrar açın."}
    # Billing stand-in: the request is recorded and stays unpaid.
    s["renewals"][body["device"]] = {"package_id": chosen["id"], "time": int(time.time()), "paid": False}
    return 200, {"status": "pending"}


def settings_api(s, body):
    action = body.get("action")
    if action is None:  # central settings import
        if not registered(s, body) or body.get("product") != PRODUCT:
            return 403, {"status": "forbidden"}
        return 200, {"settings": data()["settings"]}
    # pull_poll / pull_reply need an online licence token, which this stand-in never issues.
    return 403, {"status": "denied", "reason": "no_active_license"}


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, obj):
        raw = json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        url = urlparse(self.path)
        s = load()
        if url.path == "/license-server.example/product_status.php":
            if parse_qs(url.query).get("product") != [PRODUCT]:
                return self.reply(404, {"enabled": False, "message": "Ürün bulunamadı."})
            return self.reply(200, s["product"])
        self.reply(404, {"status": "not_found"})

    def do_POST(self):
        try:
            body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            return self.reply(400, {"status": "invalid_data"})
        if not isinstance(body, dict):
            return self.reply(400, {"status": "invalid_data"})
        s = load()
        path = urlparse(self.path).path
        if path == "/license.example/musteri_api.php":
            code, obj = customer_api(s, body, True)
        elif path == "/lisans.example/musteri_api.php":
            code, obj = customer_api(s, body, False)
        elif path == "/lisans.destek-merkezi.example/client_api.php":
            code, obj = 403, {"status": "denied", "reason": "no_active_license"}
        elif path == "/license.example/windows_renewal_api.php":
            code, obj = renewal_api(s, body)
        elif path in ("/lisans.example/windows_settings_api.php", "/lisans.vendor.example/windows_settings_api.php"):
            code, obj = settings_api(s, body)
        else:
            code, obj = 404, {"status": "not_found"}
        save(s)
        self.reply(code, obj)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
