#!/usr/bin/env python3
"""Stand-in for the PRINOREN server, for running the agent on this machine.

HTTPS on 127.0.0.1 (port 443 unless PRINOREN_STUB_PORT says otherwise), Python standard library
only, state kept in memory. It serves the routes the agent calls (pairing, the print queue, and
the demo shop's offline authority, menu and sync) and, for whoever runs it, what the real panel
does for a person: /stub/codigo issues a pairing code, /stub/via queues a ticket and /stub/estado
shows what was printed, synced and granted.

    python3 servidor.py CERT.pem KEY.pem
"""
import json
import os
import secrets
import ssl
import sys
import threading
import time
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DEMO = "prinoren-demo"
HOST = os.environ.get("PRINOREN_STUB_HOST", "prinoren.test")
CARDAPIO = os.path.join(os.path.dirname(os.path.abspath(__file__)), "cardapio.json")
CODIGO_VALIDO = 300  # seconds

trava = threading.Lock()
codigos = {}        # codigo -> {loja, nome, criado, usado}
credenciais = {}    # credencial -> {loja, revogada}
filas = {}          # loja -> [via]
resultados = []     # {loja, id, estado}
operacoes = {}      # id_operacao -> corpo (text)
sincronizadas = []  # {id_operacao, resultado}
autoridade = {"versao": 0}


def cardapio():
    with open(CARDAPIO, encoding="utf-8") as arquivo:
        return json.load(arquivo)


def compacto(dados):
    return json.dumps(dados, ensure_ascii=False, separators=(",", ":"))


class Servidor(BaseHTTPRequestHandler):
    def responder(self, status, dados):
        corpo = compacto(dados).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(corpo)))
        self.end_headers()
        self.wfile.write(corpo)

    def ler(self):
        tamanho = int(self.headers.get("Content-Length") or 0)
        texto = self.rfile.read(tamanho).decode("utf-8") if tamanho else ""
        try:
            return texto, (json.loads(texto) if texto else {})
        except ValueError:
            return texto, None

    def credencial(self):
        cabecalho = self.headers.get("Authorization") or ""
        if not cabecalho.startswith("Bearer "):
            return None
        registro = credenciais.get(cabecalho[7:])
        return None if registro is None or registro["revogada"] else registro

    def do_GET(self):
        with trava:
            if self.path == "/stub/estado":
                return self.responder(200, {"ok": True, "impressas": resultados, "sincronizadas": sincronizadas,
                                            "versao_autoridade": autoridade["versao"],
                                            "vinculos": [{"loja": r["loja"], "revogada": r["revogada"]} for r in credenciais.values()],
                                            "fila": {loja: [v["id"] for v in fila] for loja, fila in filas.items()}})
            if self.path == "/api/admin/pdv/cardapio-offline":
                registro = self.credencial()
                if registro is None:
                    return self.responder(401, {"ok": False, "erro": "Credencial inválida."})
                if registro["loja"] != DEMO:
                    return self.responder(403, {"ok": False, "erro": "Só a loja Demo tem contingência."})
                menu = cardapio()
                menu.update(ok=True, loja_id=DEMO, versao_autoridade=autoridade["versao"],
                            valido_ate=(datetime.now(timezone.utc) + timedelta(days=1)).isoformat())
                return self.responder(200, menu)
            self.responder(404, {"ok": False, "erro": "Rota desconhecida."})

    def do_POST(self):
        texto, corpo = self.ler()
        if not isinstance(corpo, dict):
            return self.responder(400, {"ok": False, "erro": "JSON inválido."})
        with trava:
            rota = self.path
            if rota == "/stub/codigo":
                return self.emitir_codigo(corpo)
            if rota == "/stub/via":
                return self.enfileirar(corpo)
            if rota == "/api/print/vincular":
                return self.vincular(corpo)
            registro = self.credencial()
            if registro is None:
                return self.responder(401, {"ok": False, "erro": "Credencial inválida ou revogada."})
            loja = registro["loja"]
            if rota == "/api/print/consultar":
                fila = filas.get(loja, [])
                via = fila[0] if fila else None
                if via is not None and via["posse"] is None:
                    via["posse"] = secrets.token_hex(16)
                    via["prazo"] = int(time.time() * 1000) + 60000
                return self.responder(200, {"ok": True, "trabalho": via})
            if rota in ("/api/print/iniciar", "/api/print/resultado"):
                fila = filas.get(loja, [])
                if not fila or fila[0]["id"] != corpo.get("id") or fila[0]["posse"] != corpo.get("posse"):
                    return self.responder(409, {"ok": False, "erro": "Posse inválida."})
                if rota == "/api/print/resultado":
                    resultados.append({"loja": loja, "id": fila.pop(0)["id"], "estado": corpo.get("estado")})
                return self.responder(200, {"ok": True})
            if rota == "/api/print/desvincular":
                registro["revogada"] = True
                return self.responder(200, {"ok": True})
            if loja != DEMO:
                return self.responder(403, {"ok": False, "erro": "Só a loja Demo tem contingência."})
            if rota == "/api/admin/pdv/autoridade-offline":
                if corpo.get("contingencia") is not True or corpo.get("acao") != "reivindicar":
                    return self.responder(400, {"ok": False, "erro": "Pedido inválido."})
                autoridade["versao"] += 1
                return self.responder(200, {"ok": True, "estado": "ativa", "versao_autoridade": autoridade["versao"]})
            if rota == "/api/admin/pdv/sincronizar":
                return self.sincronizar(texto, corpo)
            self.responder(404, {"ok": False, "erro": "Rota desconhecida."})

    def emitir_codigo(self, corpo):
        loja = corpo.get("loja")
        if not isinstance(loja, str) or not loja:
            return self.responder(400, {"ok": False, "erro": "Informe a loja."})
        codigo = secrets.token_hex(16)
        codigos[codigo] = {"loja": loja, "nome": corpo.get("nome") or loja, "criado": time.time(), "usado": False}
        self.responder(200, {"v": 1, "endpoint": "https://" + HOST, "loja": loja, "codigo": codigo})

    def enfileirar(self, corpo):
        loja, conteudo = corpo.get("loja"), corpo.get("texto")
        if not isinstance(loja, str) or not isinstance(conteudo, str):
            return self.responder(400, {"ok": False, "erro": "Informe a loja e o texto."})
        via = {"id": secrets.token_hex(8), "pedido_id": corpo.get("pedido_id") or secrets.token_hex(4), "posse": None,
               "conteudo": conteudo, "qr": None, "tamanho": 1, "prazo": 0}
        filas.setdefault(loja, []).append(via)
        self.responder(200, {"ok": True, "id": via["id"]})

    def vincular(self, corpo):
        registro = codigos.get(corpo.get("codigo"))
        if (registro is None or registro["usado"] or registro["loja"] != corpo.get("loja_id")
                or time.time() - registro["criado"] > CODIGO_VALIDO):
            return self.responder(401, {"ok": False, "erro": "Código inválido ou vencido."})
        registro["usado"] = True
        credencial = secrets.token_hex(36)
        credenciais[credencial] = {"loja": registro["loja"], "revogada": False}
        self.responder(200, {"ok": True, "credencial": credencial, "loja_id": registro["loja"], "loja_nome": registro["nome"]})

    def sincronizar(self, texto, corpo):
        chave = corpo.get("id_operacao")
        if not isinstance(chave, str) or not chave:
            return self.responder(400, {"ok": False, "erro": "Operação sem identificador."})
        if chave in operacoes:
            if operacoes[chave] == texto:
                return self.responder(200, {"ok": True, "repetida": True})
            return self.responder(409, {"ok": False, "erro": "Esta operação já foi recebida com outros dados."})
        if not corpo.get("mesa") and not self.pagamento_confere(corpo):
            sincronizadas.append({"id_operacao": chave, "resultado": "recusada"})
            return self.responder(409, {"ok": False, "erro": "O total ou pagamento local não bate com a venda no servidor. Confira a operação."})
        operacoes[chave] = texto
        sincronizadas.append({"id_operacao": chave, "resultado": "aplicada"})
        self.responder(200, {"ok": True, "id_operacao": chave})

    @staticmethod
    def pagamento_confere(corpo):
        """A counter sale's single payment must equal its items at the menu's prices."""
        precos = {p["id"]: p["preco_centavos"] for p in cardapio()["produtos"]}
        try:
            total = sum(precos[i["produto_id"]] * int(i["quantidade"]) for i in corpo.get("itens") or [])
            pagamentos = corpo.get("pagamentos") or []
            return len(pagamentos) == 1 and round(float(pagamentos[0]["valor"]) * 100) == total
        except (KeyError, TypeError, ValueError):
            return False

    def log_message(self, formato, *args):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), formato % args))


def main():
    contexto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contexto.load_cert_chain(sys.argv[1], sys.argv[2])
    servidor = ThreadingHTTPServer(("127.0.0.1", int(os.environ.get("PRINOREN_STUB_PORT", "443"))), Servidor)
    servidor.socket = contexto.wrap_socket(servidor.socket, server_side=True)
    servidor.serve_forever()


if __name__ == "__main__":
    main()
