#!/usr/bin/env python3
"""Stand-in for the WelriNor online server (Preferences.OnlineUrl, default https://app.fleet-ledger.example),
which can't be had here. It serves what OnlineSyncDialog, OnlineLiveSync and DesktopUpdater call:
companies, users (PlatformAdmin, CompanyAdmin, Operator) with hashed passwords, HMAC-signed JWT tokens whose
payload carries the `company` claim, the uploaded desktop records (kayitlar.xml snapshots, a backup before
each manual import), company settings, announcements and the desktop release files of a folder.
Python 3 standard library only; listens on 127.0.0.1.

  python3 stubs/online_server.py --data DIR [--port 8765] [--releases DIR]
      [--company NAME --admin USER:PASSWORD] [--platform-admin USER:PASSWORD]

--company/--admin create the company and its CompanyAdmin user, --platform-admin a PlatformAdmin user
(sees all companies), unless they exist. Releases: the file with the highest version in its name
(WelriNor-Kurulum-v2.04.exe) is offered; its published SHA-256 is NAME.sha256 beside it if present,
else the file's own hash.
"""
import argparse, base64, hashlib, hmac, json, os, re, secrets, shutil, threading, time, uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, quote, unquote

LOCK = threading.RLock()
ARGS = None
ROLES = ("Operator", "CompanyAdmin")


class Fail(Exception):
    def __init__(self, status, message):
        super().__init__(message)
        self.status = status


def now():
    return int(time.time())


def path(*parts):
    return os.path.join(ARGS.data, *parts)


def load():
    try:
        with open(path("state.json"), encoding="utf-8") as f:
            return json.load(f)
    except FileNotFoundError:
        return {"companies": [], "users": [], "announcements": []}


def save(state):
    tmp = path("state.json.tmp")
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(state, f, ensure_ascii=False, indent=1)
    os.replace(tmp, path("state.json"))


def secret():
    p = path("token-secret.key")
    if not os.path.exists(p):
        with open(p, "wb") as f:
            f.write(secrets.token_bytes(32))
    with open(p, "rb") as f:
        return f.read()


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def unb64(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def hash_password(password, salt=None):
    salt = salt or secrets.token_bytes(16)
    return b64(salt) + "$" + b64(hashlib.pbkdf2_hmac("sha256", password.encode(), salt, 100000))


def check_password(password, stored):
    salt, _ = stored.split("$")
    return hmac.compare_digest(hash_password(password, unb64(salt)), stored)


def sign(user):
    claims = {"sub": user["id"], "username": user["username"], "role": user["role"], "iat": now(), "exp": now() + 12 * 3600}
    if user.get("companyId"):
        claims["company"] = user["companyId"]
    head = b64(json.dumps({"alg": "HS256", "typ": "JWT"}).encode()) + "." + b64(json.dumps(claims).encode())
    return head + "." + b64(hmac.new(secret(), head.encode(), hashlib.sha256).digest())


def verify(header):
    if not header or not header.startswith("Bearer "):
        raise Fail(401, "Oturum gerekli.")
    token = header[7:].strip()
    try:
        head, payload, signature = token.split(".")
        good = hmac.compare_digest(b64(hmac.new(secret(), (head + "." + payload).encode(), hashlib.sha256).digest()), signature)
        claims = json.loads(unb64(payload))
    except ValueError:
        raise Fail(401, "Geçersiz oturum.")
    if not good or claims.get("exp", 0) < now():
        raise Fail(401, "Oturum geçersiz veya süresi dolmuş.")
    user = next((u for u in load()["users"] if u["id"] == claims.get("sub")), None)
    if user is None or not user["isActive"] or user.get("companyId") != claims.get("company"):
        raise Fail(401, "Hesap erişimi kapalı.")
    return user


def public(user):
    return {k: user.get(k) for k in ("id", "username", "fullName", "role", "isActive", "companyId", "createdAt")}


def company_of(user, query, state, wanted=None):
    """Company the request works on: the token's company claim; a PlatformAdmin names it."""
    cid = wanted or (query.get("companyId") or [""])[0] or user.get("companyId") or ""
    if user["role"] != "PlatformAdmin" and cid != user.get("companyId"):
        raise Fail(403, "Bu firmaya erişim yetkiniz yok.")
    company = next((c for c in state["companies"] if c["id"] == cid), None)
    if company is None:
        raise Fail(404 if cid else 400, "Firma bulunamadı." if cid else "Firma seçilmedi.")
    return company


def manager(user):
    if user["role"] == "Operator":
        raise Fail(403, "Bu işlem için yönetici hesabı gerekli.")


def add_company(state, name):
    company = next((c for c in state["companies"] if c["name"] == name), None)
    if company is None:
        company = {"id": str(uuid.uuid4()), "name": name, "phone": "", "paymentBank": "", "paymentIban": "",
                   "paymentAccountHolder": "", "personalPaymentIban": "", "personalPaymentAccountHolder": "", "reminderText": ""}
        state["companies"].append(company)
    return company


def put_user(state, company_id, body, existing=None):
    username = str(body.get("username") or "").strip().lower()
    full_name = str(body.get("fullName") or "").strip()
    password = str(body.get("password") or "")
    role = body.get("role") or "Operator"
    if len(username) < 3 or not re.fullmatch(r"[a-z0-9._-]+", username):
        raise Fail(400, "Kullanıcı adı en az 3 karakter olmalı; harf, rakam, nokta, tire kullanılabilir.")
    if not full_name:
        raise Fail(400, "İsim soyisim zorunludur.")
    if role not in ROLES:
        raise Fail(400, "Geçersiz rol.")
    if any(u["username"] == username and u is not existing for u in state["users"]):
        raise Fail(409, "Bu kullanıcı adı zaten kullanılıyor.")
    if (existing is None or password) and len(password) < 8:
        raise Fail(400, "Online parola en az 8 karakter olmalı.")
    user = existing or {"id": str(uuid.uuid4()), "companyId": company_id, "createdAt": now()}
    user.update(username=username, fullName=full_name, role=role, isActive=bool(body.get("isActive", True)))
    if password:
        user["passwordHash"] = hash_password(password)
    if existing is None:
        state["users"].append(user)
    return user


def multipart_file(content_type, body, field):
    m = re.search(r'boundary="?([^";]+)"?', content_type or "")
    if not m:
        raise Fail(400, "multipart/form-data bekleniyor.")
    for part in body.split(b"--" + m.group(1).encode())[1:-1]:
        head, _, data = part.partition(b"\r\n\r\n")
        if re.search(rb'name="' + field.encode() + rb'"', head):
            return data[:-2] if data.endswith(b"\r\n") else data
    raise Fail(400, "'" + field + "' dosyası bulunamadı.")


def check_records(data):
    """Parses the DataSet XML the desktop sends; returns its table row counts."""
    text = data.decode("utf-8-sig", "replace")
    try:
        root = ET.fromstring(text)
    except ET.ParseError as e:
        raise Fail(400, "Kayıt dosyası okunamadı: " + str(e))
    if "<xs:schema" not in text or root.tag not in ("NewDataSet", "MakineDefteri"):
        raise Fail(400, "Dosya WelriNor kayıt dosyası değil.")
    counts = {}
    for child in root:
        if not child.tag.endswith("}schema"):
            counts[child.tag] = counts.get(child.tag, 0) + 1
    return counts


def latest_release():
    folder = ARGS.releases
    best = None
    for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        m = re.search(r"v?(\d+(?:\.\d+)+)", name)
        if m and not name.endswith(".sha256") and os.path.isfile(os.path.join(folder, name)):
            version = tuple(int(x) for x in m.group(1).split("."))
            if best is None or version > best[0]:
                best = (version, m.group(1), name)
    if best is None:
        return {"available": False}
    file = os.path.join(folder, best[2])
    with open(file, "rb") as f:
        digest = hashlib.sha256(f.read()).hexdigest()
    if os.path.exists(file + ".sha256"):
        with open(file + ".sha256", encoding="utf-8") as f:
            digest = f.read().split()[0]
    return {"available": True, "version": best[1], "downloadUrl": "/downloads/" + quote(best[2]),
            "sha256": digest, "size": os.path.getsize(file)}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body, content_type="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = (body if isinstance(body, str) else json.dumps(body, ensure_ascii=False)).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def json(self):
        try:
            value = json.loads(self.body() or b"{}")
        except ValueError:
            raise Fail(400, "Geçersiz JSON.")
        if not isinstance(value, dict):
            raise Fail(400, "JSON nesnesi bekleniyor.")
        return value

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def route(self, method):
        url = urlsplit(self.path)
        query = parse_qs(url.query)
        try:
            with LOCK:
                status, body, ctype = self.handle_api(method, url.path, query)
            self.reply(status, body, ctype)
        except Fail as e:
            self.reply(e.status, {"error": str(e)})
        except Exception as e:
            self.reply(500, {"error": "Sunucu hatası: " + str(e)})

    def handle_api(self, method, route, query):
        js = "application/json; charset=utf-8"
        if method == "POST" and route == "/auth/login":
            body = self.json()
            username = str(body.get("username") or "").strip().lower()
            user = next((u for u in load()["users"] if u["username"] == username), None)
            if user is None or not check_password(str(body.get("password") or ""), user["passwordHash"]):
                raise Fail(401, "Kullanıcı adı veya parola hatalı.")
            if not user["isActive"]:
                raise Fail(403, "Bu hesap pasif.")
            return 200, {"token": sign(user), "user": public(user)}, js
        if method == "GET" and route.startswith("/downloads/"):
            name = unquote(route[len("/downloads/"):])
            file = os.path.join(ARGS.releases, os.path.basename(name))
            if name != os.path.basename(name) or not os.path.isfile(file):
                raise Fail(404, "Dosya bulunamadı.")
            with open(file, "rb") as f:
                return 200, f.read(), "application/octet-stream"
        user = verify(self.headers.get("Authorization"))
        state = load()
        if method == "GET" and route == "/api/admin/companies":
            if user["role"] != "PlatformAdmin":
                raise Fail(403, "Bu işlem için platform yöneticisi gerekli.")
            return 200, [{"id": c["id"], "name": c["name"]} for c in state["companies"]], js
        if route == "/api/company/settings" and method in ("GET", "PUT"):
            company = company_of(user, query, state)
            if method == "PUT":
                manager(user)
                body = self.json()
                for key in ("phone", "paymentBank", "paymentIban", "paymentAccountHolder", "personalPaymentIban",
                            "personalPaymentAccountHolder", "reminderText"):
                    if key in body:
                        company[key] = str(body[key] or "")
                save(state)
            return 200, company, js
        m = re.fullmatch(r"/api/admin/companies/([^/]+)/import-desktop", route)
        if method == "POST" and m:
            company = company_of(user, query, state, m.group(1))
            data = multipart_file(self.headers.get("Content-Type"), self.body(), "desktopData")
            counts = check_records(data)
            folder = path("companies", company["id"])
            os.makedirs(os.path.join(folder, "backups"), exist_ok=True)
            target = os.path.join(folder, "kayitlar.xml")
            live = (query.get("live") or [""])[0] == "true"
            if os.path.exists(target) and not live:
                shutil.copyfile(target, os.path.join(folder, "backups", time.strftime("%Y%m%d-%H%M%S-") + uuid.uuid4().hex[:6] + ".xml"))
            with open(target + ".tmp", "wb") as f:
                f.write(data)
            os.replace(target + ".tmp", target)
            return 200, "%s firmasına aktarıldı: %d tablo, %d kayıt." % (company["name"], len(counts), sum(counts.values())), "text/plain; charset=utf-8"
        if method == "GET" and route == "/api/company/desktop-sync":
            company = company_of(user, query, state)
            target = path("companies", company["id"], "kayitlar.xml")
            if not os.path.exists(target):
                raise Fail(404, "Bu firma için henüz masaüstü verisi aktarılmadı.")
            with open(target, "rb") as f:
                return 200, f.read(), "application/xml; charset=utf-8"
        if route == "/api/company/users" and method in ("GET", "POST"):
            manager(user)
            company = company_of(user, query, state)
            if method == "GET":
                return 200, [public(u) for u in state["users"] if u.get("companyId") == company["id"]], js
            created = put_user(state, company["id"], self.json())
            save(state)
            return 201, public(created), js
        m = re.fullmatch(r"/api/company/users/([^/]+)", route)
        if method == "PUT" and m:
            manager(user)
            company = company_of(user, query, state)
            existing = next((u for u in state["users"] if u["id"] == m.group(1) and u.get("companyId") == company["id"]), None)
            if existing is None:
                raise Fail(404, "Kullanıcı bulunamadı.")
            put_user(state, company["id"], self.json(), existing)
            save(state)
            return 200, public(existing), js
        if method == "POST" and route == "/api/company/announcements":
            manager(user)
            company = company_of(user, query, state)
            body = self.json()
            title, message, target = str(body.get("title") or "").strip(), str(body.get("message") or "").strip(), body.get("targetOperatorId")
            if len(title) < 3 or len(message) < 3:
                raise Fail(400, "Başlık ve mesaj en az 3 karakter olmalı.")
            if target is not None and not any(u["id"] == target and u.get("companyId") == company["id"] and u["role"] == "Operator" for u in state["users"]):
                raise Fail(400, "Hedef operatör bulunamadı.")
            item = {"id": str(uuid.uuid4()), "companyId": company["id"], "title": title, "message": message,
                    "targetOperatorId": target, "createdBy": user["username"], "createdAt": now()}
            state["announcements"].append(item)
            save(state)
            return 201, item, js
        if method == "GET" and route == "/api/desktop-release":
            return 200, latest_release(), js
        raise Fail(404, "Bulunamadı: " + method + " " + route)

    def log_message(self, format, *args):
        print("%s %s" % (self.log_date_time_string(), format % args), flush=True)


def main():
    global ARGS
    parser = argparse.ArgumentParser(description="WelriNor online server stand-in")
    parser.add_argument("--data", required=True, help="folder for companies, users, records and announcements")
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--releases", help="folder of desktop release files (default DATA/releases)")
    parser.add_argument("--company", help="company to create")
    parser.add_argument("--admin", help="USER:PASSWORD of the company's CompanyAdmin (needs --company)")
    parser.add_argument("--platform-admin", help="USER:PASSWORD of a PlatformAdmin")
    ARGS = parser.parse_args()
    ARGS.data = os.path.abspath(ARGS.data)
    ARGS.releases = os.path.abspath(ARGS.releases or os.path.join(ARGS.data, "releases"))
    os.makedirs(ARGS.data, exist_ok=True)
    os.makedirs(ARGS.releases, exist_ok=True)
    state = load()
    company = add_company(state, ARGS.company) if ARGS.company else None
    for spec, role in ((ARGS.admin, "CompanyAdmin"), (ARGS.platform_admin, "PlatformAdmin")):
        if not spec:
            continue
        username, _, password = spec.partition(":")
        if role == "CompanyAdmin" and company is None:
            parser.error("--admin needs --company")
        if not any(u["username"] == username.lower() for u in state["users"]):
            user = put_user(state, company["id"] if role == "CompanyAdmin" else None,
                            {"username": username, "fullName": username, "password": password, "role": "CompanyAdmin"})
            user["role"] = role
    save(state)
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    print("WelriNor online stand-in on http://127.0.0.1:%d (data %s, releases %s)" % (ARGS.port, ARGS.data, ARGS.releases), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
