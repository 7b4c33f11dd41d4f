"""Stand-in for the shop's invoicing web server: answers the requests of Interface.GetData from
the data of a small JSON file, kept in memory. Usage: python3 stubs/server.py PORT DATAFILE"""
import hashlib
import html
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse

with open(sys.argv[2], encoding="utf-8") as f:
    ACCOUNTS = json.load(f)["accounts"]

# command: (list, parameter naming the entry, counter, step)
COUNTERS = {
    "reduce_invoice_print_Number": ("invoices", "invoice", "print_number", -1),
    "expand_invoice_print_number": ("invoices", "invoice", "print_number", 1),
    "reduce_cancelled_invoice_print_number": ("invoices", "invoice", "cancellation_print_number", -1),
    "expand_cancellation_print_number": ("invoices", "invoice", "cancellation_print_number", 1),
    "reduce_dayreport_print_number": ("day_reports", "dayreport", "print_number", -1),
    "expand_dayreport_print_number": ("day_reports", "dayreport", "print_number", 1),
}


def find(entries, key, value):
    return next((e for e in entries if str(e[key]) == value), None)


def answer(q):
    """The codes and the text of the answer to the parameters q."""
    if not q.get("loginkey"):
        return "[MSG-07]", ""
    account = next((a for a in ACCOUNTS if hashlib.md5(
        (a["email"] + a["password"]).encode("utf-8")).hexdigest() == q["loginkey"]), None)
    if account is None:
        return "[MSG-02]", ""
    if q.get("test_connection") == "1":
        return "[MSG-00]", ""
    command = q.get("command")
    if command is None:
        if "emsg" not in q:
            return "[MSG-00][salon:%s]" % account["salon"], ""
        account["emsg"] = q["emsg"]
        print("error message from %s: %s" % (account["salon"], q["emsg"]), flush=True)
    elif command == "cancel_emsg":
        account.pop("emsg", None)
        print("error message from %s cancelled" % account["salon"], flush=True)
    elif command == "get_cash_registers":
        released = [r for r in account["cash_registers"] if r["released"]]
        if not released:
            return "[MSG-03]", ""
        return "[MSG-00]" + "".join("{%s;%s;%s}" % (r["id"], r["name"], r["autoprint"]) for r in released), ""
    elif command in ("set_autoprint", "get_invoice", "get_day_report"):
        register = find(account["cash_registers"], "id", q.get("cashregister"))
        if register is None:
            return "[MSG-05]", ""
        if command == "set_autoprint":
            if "autoprint" not in q:
                return "[MSG-05]", ""
            register["autoprint"] = q["autoprint"]
        elif command == "get_invoice":
            for i in account["invoices"]:
                if i["cashregister"] == register["id"] and (i["print_number"] > 0 or i["cancellation_print_number"] > 0):
                    return "[MSG-00][invoice:%s][print_number:%s][cancellation_print_number:%s]" % (
                        i["id"], i["print_number"], i["cancellation_print_number"]), i["text"]
            return "[MSG-04]", ""
        else:
            for d in account["day_reports"]:
                if d["cashregister"] == register["id"] and d["print_number"] > 0:
                    return "[MSG-00][dayreport:%s][print_number:%s]" % (d["id"], d["print_number"]), d["text"]
            return "[MSG-06]", ""
    elif command in COUNTERS:
        entries, parameter, counter, step = COUNTERS[command]
        entry = find(account[entries], "id", q.get(parameter))
        if entry is None:
            return "[MSG-05]", ""
        entry[counter] = max(0, entry[counter] + step)
    return "[MSG-00]", ""


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        q = {k: v[-1] for k, v in parse_qs(urlparse(self.path).query, keep_blank_values=True).items()}
        codes, text = answer(q)
        body = ("<html><body><!-- %s -->%s</body></html>" % (codes, html.escape(text))).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print("serving on 127.0.0.1:%d" % server.server_port, flush=True)
server.serve_forever()
