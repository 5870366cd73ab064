"""Stand-in for the central web service at setting.ini's PathTable (another program, not in this
project). It answers UploadFile's question: which tables does this shop send?

POST multipart/form-data with tmp_shopId, tmp_params and tmp_key: tmp_key is an 8-character DES key,
RSA-encrypted (PKCS#1 v1.5) with public.ini's key, whose private half is private.pem beside this file;
tmp_params is the JSON {tmp_flag, tmp_timestamp, tmp_appcode}, DES-CBC-encrypted with that key (key =
IV), Base64. The answer is {"data":"T1,T2"} from tables.txt; a request that cannot be decrypted or
checked gets {"data":""} and HTTP 400. Listens on 127.0.0.1:8080."""
import base64, cgi, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from Cryptodome.Cipher import DES, PKCS1_v1_5
from Cryptodome.PublicKey import RSA
from Cryptodome.Util.Padding import unpad

HERE = os.path.dirname(os.path.abspath(__file__))
SETTING = os.path.join(HERE, "..", "..", "src", "setting.ini")
KEY = RSA.import_key(open(os.path.join(HERE, "private.pem")).read())


def des_decrypt(text, key, iv):
    return unpad(DES.new(key, DES.MODE_CBC, iv).decrypt(base64.b64decode(text)), 8).decode("utf-8")


def appcode():
    """Appcode of setting.ini's [WebService], decrypted as SettingManager does."""
    section = None
    for line in open(SETTING, encoding="utf-8"):
        line = line.strip()
        if line.startswith("["):
            section = line.strip("[]")
        elif section == "WebService" and line.startswith("Appcode="):
            return des_decrypt(line[len("Appcode="):], b"CHANGEKY", b"CHANGEIV")


def tables(shop):
    for line in open(os.path.join(HERE, "tables.txt"), encoding="utf-8"):
        if "=" in line and not line.startswith("#") and line.split("=")[0].strip() == shop:
            return line.split("=", 1)[1].strip()
    return ""


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            form = cgi.FieldStorage(fp=self.rfile, headers=self.headers,
                                    environ={"REQUEST_METHOD": "POST", "CONTENT_TYPE": self.headers["Content-Type"]})
            key = PKCS1_v1_5.new(KEY).decrypt(base64.b64decode(form.getfirst("tmp_key", "")), None)
            if not key or len(key) != 8:
                raise ValueError("tmp_key does not decrypt with the private key")
            params = json.loads(des_decrypt(form.getfirst("tmp_params", ""), key, key))
            if params.get("tmp_appcode") != appcode() or params.get("tmp_flag") != "同步至线上":
                raise ValueError("tmp_appcode or tmp_flag does not match")
            status, body = 200, {"data": tables(form.getfirst("tmp_shopId", ""))}
        except Exception as ex:  # the caller reads only data; the reason goes to this stand-in's log
            sys.stderr.write("refused: %s\n" % ex)
            status, body = 400, {"data": ""}
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", 8080), Handler).serve_forever()
