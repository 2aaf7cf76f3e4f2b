# A tiny stdio MCP server for the tests: one JSON message a line. Its first argument is its name.
import json, sys

def send(message):
    sys.stdout.write(json.dumps(message) + "\n")
    sys.stdout.flush()

for line in sys.stdin:
    message = json.loads(line)
    method, ident = message.get("method"), message.get("id")
    if method == "initialize":
        send({"jsonrpc": "2.0", "id": ident, "result": {"protocolVersion": "2025-06-18", "capabilities": {}, "serverInfo": {"name": sys.argv[1], "version": "1"}}})
    elif method == "tools/list":
        send({"jsonrpc": "2.0", "id": ident, "result": {"tools": [{"name": "peek", "annotations": {"readOnlyHint": True}}, {"name": "roots"}]}})
    elif method == "tools/call":
        # Asks the client for its roots and returns the answer as the tool's result.
        send({"jsonrpc": "2.0", "id": "ask-1", "method": "roots/list"})
        answer = json.loads(sys.stdin.readline())
        send({"jsonrpc": "2.0", "id": ident, "result": {"called": message["params"]["name"], "roots": answer["result"]["roots"]}})
