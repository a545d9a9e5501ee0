#!/usr/bin/env python3
"""Stand-in for the vendor's server, bound to 127.0.0.1 (for runs and tests only).

One small HTTP server for everything the program sends to DiagPcApi.ApiUrl and to the other
addresses that follow the api_url.txt setting: accounts and tokens, report sync stored by `sessao`,
the client log, the benchmark comparison computed from the machines stored so far, the driver
catalogue (uploads, zip files, lookups, results, requests), the package store, the update manifest
and file, and the speed-test bytes. Sign-in, credits, AI, WhatsApp/e-mail and admin notices are plain
stand-ins: accounts are kept, messages go to an outbox, the AI text is built from the report
received. Every action checks `device_key` by encoding what it receives and comparing it with the
encoded value the program carries. State lives in DATA_DIR/state.json and DATA_DIR/files/.

usage: diagpc_server.py --data DIR [--port N] [--port-file F] [--update-version V --update-file EXE]
(the update is offered only while EXE exists)
"""
import argparse, base64, hashlib, json, os, re, secrets, threading, time, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEVICE_KEY_B64 = "STNDVDBfRGlhZ1BDX0suM19UaDMzX0szMV8hX0V4dDNybkFsX0RhdGFiMWI="
STORE_KEY = "STORE_KEY_PLACEHOLDER"
FREE_USES = 3
LOCK = threading.Lock()
ARGS = None
STATE = {}


def load():
    global STATE
    path = os.path.join(ARGS.data, "state.json")
    STATE = json.load(open(path, encoding="utf-8")) if os.path.exists(path) else {}
    for k, v in (("accounts", {}), ("tokens", {}), ("reports", {}), ("log", []), ("outbox", []),
                 ("machines", {}), ("drivers", []), ("results", []), ("requests", [])):
        STATE.setdefault(k, v)


def save():
    path = os.path.join(ARGS.data, "state.json")
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(STATE, f, ensure_ascii=False, indent=1)
    os.replace(path + ".tmp", path)


def files_dir():
    d = os.path.join(ARGS.data, "files")
    os.makedirs(d, exist_ok=True)
    return d


def key_ok(received):
    return base64.b64encode((received or "").encode("ascii", "replace")).decode() == DEVICE_KEY_B64


def account_of(token):
    contato = STATE["tokens"].get(token or "")
    return STATE["accounts"].get(contato) if contato else None


# ---- actions: each takes the request fields and returns the JSON reply ----

def a_register(f):
    contato, senha = f.get("contato", "").strip(), f.get("senha", "")
    if not contato or not senha:
        return {"ok": False, "erro": "Informe contato e PIN."}
    if contato in STATE["accounts"]:
        return {"ok": False, "erro": "Contato já cadastrado — entre com o seu PIN."}
    STATE["accounts"][contato] = {"contato": contato, "pin": hashlib.sha256(senha.encode()).hexdigest(),
                                  "usos_gratis": FREE_USES, "creditos": 0}
    return a_login(f)


def a_login(f):
    acc = STATE["accounts"].get(f.get("contato", "").strip())
    if not acc or acc["pin"] != hashlib.sha256(f.get("senha", "").encode()).hexdigest():
        return {"ok": False, "erro": "Contato ou PIN incorreto."}
    token = secrets.token_hex(16)
    STATE["tokens"][token] = acc["contato"]
    return {"ok": True, "token": token, "usos_gratis": acc["usos_gratis"], "creditos": acc["creditos"]}


def a_balance(f):
    acc = account_of(f.get("token"))
    if not acc:
        return {"ok": False, "erro": "Token inválido — entre novamente."}
    return {"ok": True, "usos_gratis": acc["usos_gratis"], "creditos": acc["creditos"], "contato": acc["contato"]}


def a_use(f):
    acc = account_of(f.get("token"))
    if not acc:
        return {"ok": False, "erro": "Token inválido — entre novamente."}
    if acc["usos_gratis"] > 0:
        acc["usos_gratis"] -= 1
        tipo = "gratis"
    elif acc["creditos"] > 0:
        acc["creditos"] -= 1
        tipo = "credito"
    else:
        return {"ok": False, "erro": "Sem créditos — saldo esgotado."}
    return {"ok": True, "tipo": tipo, "usos_gratis": acc["usos_gratis"], "creditos": acc["creditos"]}


def a_ai_analise(f):
    rel = f.get("relatorio", "")
    if not rel.strip():
        return {"ok": False, "erro": "Relatório vazio."}
    notas = re.findall(r">>> NOTA:\s*(\S+)\s*[—-]\s*(.*)", rel)
    ruins = [s for g, s in notas if g.upper() in ("ALERTA", "RUIM", "CRÍTICO", "CRITICO")]
    linhas = [f"Etapas avaliadas: {len(notas)}; com problema: {len(ruins)}."]
    linhas += [f"- {s.strip()}" for s in ruins[:10]] or ["Nenhuma etapa com problema — equipamento em ordem."]
    return {"ok": True, "texto": "\n".join(linhas), "provedor": "stand-in local"}


def a_outbox(kind):
    def act(f):
        dest = f.get("numero") or f.get("machine") or ""
        STATE["outbox"].append({"tipo": kind, "destino": dest, "texto": f.get("resumo", ""), "em": time.time()})
        return {"ok": True}
    return act


def a_report(f):
    sessao = f.get("sessao", "")
    if not sessao:
        return {"ok": False, "erro": "sessao ausente"}
    acc = account_of(f.get("token"))
    r = STATE["reports"].setdefault(sessao, {"etapas": []})
    r.update({"machine": f.get("machine", ""), "etapa": f.get("etapa", ""), "status": f.get("status", ""),
              "conteudo": f.get("conteudo", ""), "pedido": f.get("pedido", ""),
              "conta": acc["contato"] if acc else "", "em": time.time()})
    if not r["etapas"] or r["etapas"][-1] != r["etapa"]:
        r["etapas"].append(r["etapa"])
    return {"ok": True}


def a_log_client(f):
    STATE["log"].append({k: f.get(k, "") for k in ("machine_id", "machine_name", "evento", "detalhe", "versao")})
    return {"ok": True}


BENCH = {"disco_mbs": True, "ram_gb": True, "boot_seg": False, "mem_pct": False, "temp_max": False}


def a_benchmark(f):
    key = f.get("machine") or f.get("sessao", "")
    row = {m: float(f[m]) for m in BENCH if f.get(m, "") != ""}
    row.update({k: f.get(k, "") for k in ("fabricante", "modelo", "cpu", "gpu", "disco_tipo", "os", "nota")})
    STATE["machines"][key] = row
    others = [v for k, v in STATE["machines"].items() if k != key]
    comp = {}
    for m, higher_better in BENCH.items():
        if m not in row:
            continue
        vals = [o[m] for o in others if m in o]
        if not vals:
            continue
        worse = sum(1 for v in vals if (v < row[m] if higher_better else v > row[m]))
        comp[m] = {"valor": row[m], "melhor_que": round(100 * worse / len(vals))}
    return {"ok": True, "total": len(STATE["machines"]), "comp": comp}


def a_driver_upload(f):
    entries = json.loads(f.get("entries", "[]"))
    items = []
    for e in entries:
        sig = (e.get("inf", "").lower(), e.get("version", ""), e.get("provider", ""), e.get("arch", ""))
        d = next((d for d in STATE["drivers"] if tuple(d["sig"]) == sig), None)
        novo = d is None or not d.get("arquivo")
        if d is None:
            d = {"id": len(STATE["drivers"]) + 1, "sig": list(sig), "nome": e.get("nome", ""), "classe": e.get("classe", ""),
                 "provider": e.get("provider", ""), "versao": e.get("version", ""), "inf": e.get("inf", ""),
                 "inf_path": e.get("infPath", ""), "pack": e.get("pack", ""), "hwids": [h.upper() for h in e.get("hwids", [])],
                 "arquivo": ""}
            STATE["drivers"].append(d)
        items.append({"id": d["id"], "novo": novo})
    return {"ok": True, "items": items}


def a_driver_upload_file(f):
    d = next((d for d in STATE["drivers"] if str(d["id"]) == str(f.get("id", ""))), None)
    data = f.get("file")
    if d is None or not isinstance(data, bytes) or not data.startswith(b"PK"):
        return {"ok": False, "erro": "arquivo ou id inválido"}
    d["arquivo"] = f"drivers/{d['id']}.zip"
    with open(os.path.join(files_dir(), f"{d['id']}.zip"), "wb") as out:
        out.write(data)
    return {"ok": True}


def rank(d, hwids):
    spec = min((i for i, h in enumerate(hwids) if h.upper() in d["hwids"]), default=99)
    res = [r for r in STATE["results"] if r.get("driver_id") == d["id"]]
    bad = sum(1 for r in res if not r.get("ok") or r.get("motivo") == "tdr_gpu")
    return (spec, bad, -sum(1 for r in res if r.get("ok")))


def a_driver_lookup(f):
    hwids = [h.upper() for h in f.get("hwids", [])]
    found = [d for d in STATE["drivers"] if any(h in d["hwids"] for h in hwids)]
    found.sort(key=lambda d: rank(d, hwids))
    out = [{"id": d["id"], "versao": d["versao"], "disponivel": bool(d["arquivo"]), "nome": d["nome"],
            "provider": d["provider"], "arquivo": d["arquivo"], "pack": d["pack"], "inf_path": d["inf_path"], "inf": d["inf"]}
           for d in found]
    return {"ok": True, "drivers": out, "candidatos": out}


def a_record(kind):
    def act(f):
        STATE[kind].append({k: v for k, v in f.items() if k not in ("device_key", "action")})
        return {"ok": True}
    return act


def a_driver_veredito(f):
    return {"ok": True, "texto": f"Driver {f.get('versao', '?')} de {f.get('device_name', '?')}: "
                                 f"{'instável (TDR)' if f.get('motivo') == 'tdr_gpu' else 'sem falhas registradas'}.\n"
                                 f"Candidatos: {f.get('candidatos', '')}"}


ACTIONS = {"register": a_register, "login": a_login, "balance": a_balance, "use": a_use, "ai_analise": a_ai_analise,
           "enviar_relatorio": a_outbox("whatsapp"), "notify_admin": a_outbox("admin"), "report": a_report,
           "log_client": a_log_client, "benchmark": a_benchmark, "driver_upload": a_driver_upload,
           "driver_upload_file": a_driver_upload_file, "driver_lookup": a_driver_lookup,
           "driver_resultado": a_record("results"), "driver_pedir": a_record("requests"),
           "driver_wu_pedir": a_record("requests"), "driver_veredito": a_driver_veredito}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *a):
        pass

    def body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def fields(self, raw):
        ctype = self.headers.get("Content-Type", "")
        if "multipart/form-data" in ctype:
            boundary = re.search(r'boundary="?([^";]+)"?', ctype).group(1).encode()
            out = {}
            for part in raw.split(b"--" + boundary)[1:]:
                if part.startswith(b"--"):
                    break
                head, _, val = part.strip(b"\r\n").partition(b"\r\n\r\n")
                name = re.search(rb'name="?([^";\r\n]+)"?', head).group(1).decode()
                out[name] = val if b"filename" in head else val.decode("utf-8")
            return out
        if raw.strip().startswith(b"{"):
            return json.loads(raw)
        return dict(urllib.parse.parse_qsl(raw.decode()))

    def send(self, code, data, ctype="application/json; charset=utf-8"):
        if not isinstance(data, bytes):
            data = json.dumps(data, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def api(self, f):
        if not key_ok(f.get("device_key")):
            return self.send(403, {"ok": False, "erro": "acesso negado"})
        action = f.get("action", "")
        if action == "driver_file":
            path = os.path.join(files_dir(), f"{int(f.get('id') or 0)}.zip")
            return self.send(200, open(path, "rb").read(), "application/zip") if os.path.exists(path) else self.send(404, {"ok": False})
        act = ACTIONS.get(action)
        if act is None:
            return self.send(400, {"ok": False, "erro": f"ação desconhecida: {action}"})
        with LOCK:
            reply = act(f)
            save()
        self.send(200, reply)

    def do_POST(self):
        self.api(self.fields(self.body()))

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        q = dict(urllib.parse.parse_qsl(url.query))
        path = urllib.parse.unquote(url.path)
        if "action" in q:
            return self.api(q)
        if path.endswith("/diagpc_version.php"):
            if not ARGS.update_version or not os.path.exists(ARGS.update_file or ""):
                return self.send(404, {"erro": "sem atualização"})
            host = self.headers.get("Host")
            return self.send(200, {"version": ARGS.update_version, "url": f"http://{host}/updates/DiagPC.exe"})
        if path == "/updates/DiagPC.exe" and os.path.exists(ARGS.update_file or ""):
            data = open(ARGS.update_file, "rb").read()
            # A real build is far below the client's 10 MiB minimum: an executable is padded with
            # an overlay that loaders ignore; anything else is served as it is.
            pad = 10 * 1024 * 1024 + 1 - len(data) if data.startswith(b"MZ") else 0
            return self.send(200, data + b"\0" * max(0, pad), "application/octet-stream")
        if path.endswith("/speedtest.bin"):
            return self.send(200, b"\0" * (10 * 1024 * 1024), "application/octet-stream")
        if path.endswith("/releases/latest"):
            return self.send(200, {"assets": []})
        if path == "/_stat" or path.startswith("/drivers/"):
            if self.headers.get("x-store-key") != STORE_KEY:
                return self.send(403, {"erro": "chave da loja"})
            name = os.path.basename(q.get("path", "") if path == "/_stat" else path)
            file = os.path.join(files_dir(), name)
            if not os.path.exists(file):
                return self.send(404, {"erro": "não encontrado"})
            return self.send(200, {"size": os.path.getsize(file)}) if path == "/_stat" else self.send(200, open(file, "rb").read(), "application/zip")
        self.send(404, {"erro": "não encontrado"})


def main():
    global ARGS
    p = argparse.ArgumentParser()
    p.add_argument("--data", required=True)
    p.add_argument("--port", type=int, default=0)
    p.add_argument("--port-file")
    p.add_argument("--update-version")
    p.add_argument("--update-file")
    ARGS = p.parse_args()
    os.makedirs(ARGS.data, exist_ok=True)
    load()
    save()
    srv = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    if ARGS.port_file:
        with open(ARGS.port_file + ".tmp", "w") as f:
            f.write(str(srv.server_address[1]))
        os.replace(ARGS.port_file + ".tmp", ARGS.port_file)
    print(srv.server_address[1], flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
