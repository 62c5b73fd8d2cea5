#!/usr/bin/env python3
"""Stand-in for the agent's server (the HTTPS server that registers agents and commands them).

The real server is not rebuilt; this small one keeps real state in memory so the agent's own
code can run against it: install keys it accepts, agents it registered, the tokens it issued (a
wrong token is refused), accounts reported, jobs queued per agent, job results, elevation
tickets and requests, and the self-service elevation account. Every reply has the shape the
agent's ResponseHandler reads:
    {"operation": {"result": {"status": "Success"|"Failed", "message": ...}, "Details": ...}}
The /stub/* calls are this stand-in's own, for whoever plays the server's administrator
(tests and the README's walk-through): add an install key, queue a job, add a ticket, set the
elevation account, read the state.

Settings (environment): PMP_STUB_PORT (port, default 8443), PMP_STUB_CERT and PMP_STUB_KEY
(TLS certificate for localhost), PMP_STUB_INSTALL_KEYS (comma-separated keys accepted at start).
"""
import json
import os
import secrets
import ssl
import threading
import time
from http.server import ThreadingHTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlparse, parse_qs

LOCK = threading.Lock()
STATE = {
    "installkeys": set(k for k in os.environ.get("PMP_STUB_INSTALL_KEYS", "").split(",") if k),
    "agents": {},        # AGENTID -> {INSTALLKEY, HOSTNAME, RESOURCEID, AUTHTOKEN, POLICY, ...}
    "accounts": {},      # AGENTID -> {account: password or ""}
    "jobs": {},          # AGENTID -> [job, ...] waiting to be fetched
    "jobstatus": [],     # results reported by agents
    "tickets": {},       # TICKETID -> duration in minutes
    "elevations": [],    # {AGENTID, USERNAME, TICKETID, DURATION, DELIVERED}
    "sspe_account": None,
    "sspe_requests": [],
    "sspe_updates": [],
    "useraddtime": {},
}
POLICY_PATH, DEVICE_PATH, TOKEN_PATH = "/api/agent/policy", "/api/agent/device", "/api/agent/securitytoken"
_next_id = [1000]


def reply(ok, message, details=None):
    op = {"result": {"status": "Success" if ok else "Failed", "message": message}}
    if details is not None:
        op["Details"] = details
    return {"operation": op}


def new_id():
    _next_id[0] += 1
    return str(_next_id[0])


def agent_for(form, headers):
    """The agent whose AGENTID was sent, if the AUTHTOKEN header is the token issued to it."""
    agent = STATE["agents"].get(form.get("AGENTID", ""))
    token = headers.get("AUTHTOKEN", "")
    if agent is not None and token and agent["AUTHTOKEN"] == token:
        return agent
    return None


def agent_by_token(headers):
    token = headers.get("AUTHTOKEN", "")
    for agent in STATE["agents"].values():
        if token and agent["AUTHTOKEN"] == token:
            return agent
    return None


def json_field(form, name, default=None):
    try:
        return json.loads(form[name])
    except (KeyError, ValueError):
        return default


def issue_token(agent):
    agent["AUTHTOKEN"] = secrets.token_hex(16)
    return {"AUTHTOKEN": agent["AUTHTOKEN"], "AGENTID": agent["AGENTID"], "RESOURCEID": agent["RESOURCEID"]}


def handle(method, path, form, headers):
    refused = reply(False, "Invalid authtoken or agent.")
    if path == "/api/agent/register" and method == "POST":
        if form.get("INSTALLKEY") not in STATE["installkeys"]:
            return reply(False, "Invalid installation key.")
        return reply(True, "Agent registered with the server.",
                     {"GETPOLICYURL": POLICY_PATH, "REGISTERDEVICEURL": DEVICE_PATH, "REQUESTSECURITYTOKENURL": TOKEN_PATH})
    if path == POLICY_PATH and method == "GET":
        if form.get("INSTALLKEY") not in STATE["installkeys"]:
            return reply(False, "Invalid installation key.")
        return reply(True, "Policy fetched.", {"POLICYID": "1", "INSTALLKEY": form["INSTALLKEY"]})
    if path in (DEVICE_PATH, TOKEN_PATH) and method == "POST":
        key, host = form.get("INSTALLKEY"), form.get("HOSTNAME", "")
        if key not in STATE["installkeys"]:
            return reply(False, "Invalid installation key.")
        policy = json_field(form, "POLICY", {})
        if policy.get("INSTALLKEY") != key:
            return reply(False, "Policy does not belong to this installation key.")
        known = [a for a in STATE["agents"].values() if a["INSTALLKEY"] == key and a["HOSTNAME"] == host]
        if path == DEVICE_PATH:
            if known:
                return reply(False, "Device already registered. Reinstall the agent.")
            agent = {"AGENTID": new_id(), "RESOURCEID": new_id(), "INSTALLKEY": key, "HOSTNAME": host,
                     "USAGETYPE": form.get("USAGETYPE", ""), "ASSOCIATEDUSER": form.get("ASSOCIATEDUSER", "")}
            STATE["agents"][agent["AGENTID"]] = agent
            return reply(True, "Device registered.", issue_token(agent))
        if not known:
            return reply(False, "Device not registered. Install the agent.")
        return reply(True, "Security token issued.", issue_token(known[0]))
    if path == "/api/agent/authtoken" and method == "POST":
        key = form.get("INPUT_DATA", "")
        if key not in STATE["installkeys"]:
            return reply(True, "", "invalid user or installkey")
        agent = {"AGENTID": new_id(), "RESOURCEID": new_id(), "INSTALLKEY": key, "HOSTNAME": form.get("HOSTNAME", "")}
        STATE["agents"][agent["AGENTID"]] = agent
        return reply(True, "Authtoken issued.", issue_token(agent)["AUTHTOKEN"])
    if path == "/api/agent/sspe/update" and method == "POST":
        agent = agent_by_token(headers)
        if agent is None:
            return refused
        STATE["sspe_updates"].append(json_field(form, "INPUT_DATA"))
        return reply(True, "Elevation result recorded.")
    if path == "/api/agent/sspe" and method == "POST":
        agent = agent_by_token(headers)
        if agent is None:
            return refused
        request = json_field(form, "INPUT_DATA", {})
        STATE["sspe_requests"].append(request)
        account = STATE["sspe_account"]
        if account is None:
            return reply(True, "No account.", {"IS_SUCCESS": False, "REASON": "No privileged account is configured for this agent."})
        return reply(True, "Account fetched.", dict(account, IS_SUCCESS=True))

    if path == "/api/agent/useraddtime" and method == "POST":
        agent = agent_by_token(headers)
        if agent is None:
            return refused
        STATE["useraddtime"][agent["AGENTID"]] = int(time.time() * 1000)
        return reply(True, "User add time updated.")

    agent = agent_for(form, headers)
    if agent is None and path.startswith("/api/agent/"):
        return refused
    aid = form.get("AGENTID", "")
    if path == "/api/agent/authenticate" and method == "POST":
        return reply(True, "Agent authenticated.")
    if path == "/api/agent/accounts" and method == "POST":
        accounts = json_field(form, "ACCOUNTS", [])
        pairs = accounts.items() if isinstance(accounts, dict) else ((a, "") for a in accounts)
        stored = STATE["accounts"].setdefault(aid, {})
        result = {}
        for name, password in pairs:
            stored[name] = password
            result[name] = "Success"
        return reply(True, "Accounts added.", result)
    if path == "/api/agent/passwords" and method == "POST":
        accounts = json_field(form, "ACCOUNTS", [])
        return reply(True, "Initial passwords generated.", {a: secrets.token_urlsafe(12) for a in accounts})
    if path == "/api/agent/jobs" and method == "GET":
        jobs, STATE["jobs"][aid] = STATE["jobs"].get(aid, []), []
        return reply(True, "Jobs fetched.", jobs)
    if path == "/api/agent/jobstatus" and method == "POST":
        STATE["jobstatus"].append(dict(form, AGENTID=aid))
        return reply(True, "Job status recorded.")
    if path == "/api/agent/elevate" and method == "POST":
        ticket = form.get("TICKETID", "").strip()
        if ticket not in STATE["tickets"]:
            return reply(False, "Invalid ticket ID " + ticket + ".")
        STATE["elevations"].append({"AGENTID": aid, "USERNAME": form.get("USERNAME", ""), "TICKETID": ticket,
                                    "DURATION": STATE["tickets"].pop(ticket), "DELIVERED": False})
        return reply(True, "Elevation request approved.")
    if path == "/api/agent/elevations" and method == "GET":
        pending = [e for e in STATE["elevations"] if e["AGENTID"] == aid and not e["DELIVERED"]]
        for e in pending:
            e["DELIVERED"] = True
        return reply(True, "Approved elevations.", [{"USERNAME": e["USERNAME"], "TICKETID": e["TICKETID"], "DURATION": e["DURATION"]} for e in pending])

    # The administrator's side of the stand-in.
    if path == "/stub/installkeys" and method == "POST":
        STATE["installkeys"].add(form["INSTALLKEY"])
        return reply(True, "Install key added.")
    if path == "/stub/jobs" and method == "POST":
        job = json.loads(form["JOB"])
        job.setdefault("JOBID", new_id())
        STATE["jobs"].setdefault(form["AGENTID"], []).append(job)
        return reply(True, "Job queued.", job)
    if path == "/stub/tickets" and method == "POST":
        STATE["tickets"][form["TICKETID"]] = int(form.get("DURATION", "30"))
        return reply(True, "Ticket added.")
    if path == "/stub/sspe-account" and method == "POST":
        STATE["sspe_account"] = {k: form.get(k) for k in ("ACCOUNTNAME", "PASSWORD", "DOMAINNAME")} if form.get("ACCOUNTNAME") else None
        return reply(True, "Account set.")
    if path == "/stub/state" and method == "GET":
        return reply(True, "State.", json.loads(json.dumps(STATE, default=sorted)))
    return None


class Handler(BaseHTTPRequestHandler):
    def _serve(self, method):
        url = urlparse(self.path)
        form = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            body = self.rfile.read(length).decode("utf-8")
            form.update({k: v[0] for k, v in parse_qs(body, keep_blank_values=True).items()})
        with LOCK:
            try:
                answer = handle(method, url.path, form, self.headers)
            except (KeyError, ValueError) as e:
                answer = reply(False, "Bad request: " + str(e))
        data = json.dumps(answer if answer is not None else reply(False, "Unknown call " + url.path)).encode()
        self.send_response(200 if answer is not None else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self._serve("GET")

    def do_POST(self):
        self._serve("POST")

    def log_message(self, fmt, *args):
        print("%s %s" % (self.address_string(), fmt % args), flush=True)


def main():
    port = int(os.environ.get("PMP_STUB_PORT", "8443"))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.environ["PMP_STUB_CERT"], os.environ["PMP_STUB_KEY"])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("stand-in server on https://localhost:%d" % port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
