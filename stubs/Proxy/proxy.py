"""The SMS service and WeChat Pay stand-in, reached through http_proxy=http://127.0.0.1:8888.

- GET http://dysmsapi.aliyuncs.com/?Action=SendSms&... (absolute URI, plain HTTP): checks the RPC
  signature (HMAC-SHA1, key SMS_SECRET + "&", default SendSms.cs's YOUR_ACCESS_KEY_SECRET); a bad
  one is HTTP 400 Code SignatureDoesNotMatch. Business errors are HTTP 200 with a Code other than
  OK, as the service documents: isv.MOBILE_NUMBER_ILLEGAL unless every PhoneNumbers entry has 11
  digits. Accepted messages are appended to .stubs/sms/sent.txt, one tab-separated line:
  time, PhoneNumbers, SignName, TemplateCode, TemplateParam, BizId.
- CONNECT api.mch.weixin.qq.com:443: TLS with .stubs/certs/server.pem, a client certificate
  signed by .stubs/certs/ca.pem required. POST /secapi/pay/refund (v2 XML) is checked against the
  merchant key WX_MCH_KEY (default datarun-wx-mch-key-0123456789abc, 32 chars): bad sign ->
  return_code FAIL; refund_fee > total_fee -> result_code FAIL; else SUCCESS with
  refund_id = "50" + out_refund_no. Any other host -> 502.
"""
import base64, hashlib, hmac, json, os, re, ssl, sys, threading, time, uuid
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, quote, urlsplit
from xml.sax.saxutils import escape

ROOT = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
CERTS = os.path.join(ROOT, ".stubs", "certs")
SENT = os.path.join(ROOT, ".stubs", "sms", "sent.txt")
SMS_HOST, WX_HOST = "dysmsapi.aliyuncs.com", "api.mch.weixin.qq.com"
SMS_SECRET = os.environ.get("SMS_SECRET", "YOUR_ACCESS_KEY_SECRET")
WX_MCH_KEY = os.environ.get("WX_MCH_KEY", "datarun-wx-mch-key-0123456789abc")
PORT = int(os.environ.get("PROXY_PORT", "8888"))
lock = threading.Lock()


def enc(s):
    return quote(s, safe="~")  # RFC 3986: only A-Z a-z 0-9 - _ . ~ stay


def wx_sign(fields, key):
    s = "&".join("%s=%s" % (k, fields[k]) for k in sorted(fields) if k != "sign" and fields[k])
    return hashlib.md5((s + "&key=" + key).encode("utf-8")).hexdigest().upper()


def wx_xml(fields):
    return "<xml>" + "".join("<%s>%s</%s>" % (k, escape(str(v)), k) for k, v in fields.items() if v != "") + "</xml>"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 60

    def handle(self):
        try:
            super().handle()
        except (ConnectionError, TimeoutError, ssl.SSLError):
            pass  # the client went away

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (time.strftime("%H:%M:%S"), fmt % args))

    def answer(self, status, body, ctype):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.hostname != SMS_HOST:
            return self.answer(502, "no route to %s\n" % url.hostname, "text/plain")
        pairs = parse_qsl(url.query, keep_blank_values=True)
        q = dict(pairs)
        rid = str(uuid.uuid4()).upper()

        def sms(status, code, msg, **more):
            self.answer(status, json.dumps(dict(RequestId=rid, Code=code, Message=msg, **more), ensure_ascii=False),
                        "application/json;charset=utf-8")

        canonical = "&".join("%s=%s" % (enc(k), enc(v)) for k, v in sorted(pairs) if k != "Signature")
        to_sign = "GET&%2F&" + enc(canonical)
        want = base64.b64encode(hmac.new((SMS_SECRET + "&").encode(), to_sign.encode(), hashlib.sha1).digest()).decode()
        if not hmac.compare_digest(want, q.get("Signature", "")):
            return sms(400, "SignatureDoesNotMatch",
                       "Specified signature is not matched with our calculation. server string to sign is:" + to_sign)
        if q.get("Action") != "SendSms" or q.get("Version") != "2017-05-25":
            return sms(404, "InvalidAction.NotFound", "Specified api is not found, please check your url and method.")
        for p in ("PhoneNumbers", "SignName", "TemplateCode"):
            if not q.get(p):
                return sms(400, "MissingParameter", "The input parameter \"%s\" that is mandatory for processing this request is not supplied." % p)
        phones = q["PhoneNumbers"].split(",")
        if not all(re.fullmatch(r"\d{11}", p) for p in phones):
            return sms(200, "isv.MOBILE_NUMBER_ILLEGAL", "非法手机号")
        biz = "%d^%d" % (time.time() * 1000, uuid.uuid4().int % 10 ** 10)
        line = "\t".join([time.strftime("%Y-%m-%d %H:%M:%S"), q["PhoneNumbers"], q["SignName"], q["TemplateCode"],
                          q.get("TemplateParam", ""), biz]).replace("\n", " ")
        with lock:
            os.makedirs(os.path.dirname(SENT), exist_ok=True)
            with open(SENT, "a", encoding="utf-8") as f:
                f.write(line + "\n")
        sms(200, "OK", "OK", BizId=biz)

    def do_CONNECT(self):
        host, _, port = self.path.partition(":")
        if host != WX_HOST or port != "443":
            self.close_connection = True
            return self.answer(502, "no route to %s\n" % self.path, "text/plain")
        self.send_response(200, "Connection established")
        self.end_headers()
        self.wfile.flush()
        self.close_connection = True
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(os.path.join(CERTS, "server.pem"), os.path.join(CERTS, "server.key"))
        ctx.load_verify_locations(os.path.join(CERTS, "ca.pem"))
        ctx.verify_mode = ssl.CERT_REQUIRED
        try:
            tls = ctx.wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            return self.log_message("TLS with %s refused: %s", WX_HOST, e)
        try:
            WxHandler(tls, self.client_address, self.server)
        finally:
            tls.close()


class WxHandler(Handler):
    def do_GET(self):
        self.answer(404, "not found\n", "text/plain")

    do_CONNECT = do_GET

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if urlsplit(self.path).path != "/secapi/pay/refund":
            return self.answer(404, "not found\n", "text/plain")
        reply = lambda fields: self.answer(200, wx_xml(fields), "text/xml; charset=utf-8")
        try:
            req = {e.tag: (e.text or "") for e in ET.fromstring(body)}
        except ET.ParseError:
            return reply(dict(return_code="FAIL", return_msg="XML格式错误"))
        need = ("appid", "mch_id", "nonce_str", "sign", "out_refund_no", "total_fee", "refund_fee")
        if any(not req.get(k) for k in need) or not (req.get("transaction_id") or req.get("out_trade_no")):
            return reply(dict(return_code="FAIL", return_msg="缺少参数"))
        if req["sign"] != wx_sign(req, WX_MCH_KEY):
            return reply(dict(return_code="FAIL", return_msg="签名错误"))
        if not (req["total_fee"].isdigit() and req["refund_fee"].isdigit()):
            return reply(dict(return_code="FAIL", return_msg="参数格式校验错误"))
        out = dict(return_code="SUCCESS", return_msg="OK", appid=req["appid"], mch_id=req["mch_id"],
                   nonce_str=uuid.uuid4().hex)
        if int(req["refund_fee"]) > int(req["total_fee"]) or int(req["refund_fee"]) <= 0:
            out.update(result_code="FAIL", err_code="INVALID_REQUEST", err_code_des="退款金额大于订单金额或不大于0")
        else:
            out.update(result_code="SUCCESS", transaction_id=req.get("transaction_id", ""),
                       out_trade_no=req.get("out_trade_no", ""), out_refund_no=req["out_refund_no"],
                       refund_id="50" + req["out_refund_no"], refund_fee=req["refund_fee"],
                       total_fee=req["total_fee"], cash_fee=req["total_fee"], cash_refund_fee=req["refund_fee"])
        out["sign"] = wx_sign(out, WX_MCH_KEY)
        reply(out)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
    server.daemon_threads = True
    server.serve_forever()
