#!/usr/bin/env python3
"""Stand-in for the enrollment UI (and, with --sync-url, for the device management agent of a hub
enrollment): writes what they leave for TunnelClient in the registry, under the tunnel key
(HKLM\\<Util.C_TUNNEL_REG_KEY>), where DatabaseHelper, Util and HmacHelper read it.

  enroll.py --udid UDID --hmac KEY --server https://localhost:PORT        (STC enrollment)
  enroll.py --udid UDID --hmac KEY --sync-url URL [--user-sync-url URL]   (hub enrollment, MDM modes)

Both: TunnelConfigurationSyncInterval (multi-string, minutes; --sync-interval, default 60), the
interval the client's first sync timer is armed with: with no sync yet, it fires at start.
STC: ServerName, DeviceUdid, Hmac, EnrollmentStatus=True.
Hub: DeviceUdid, HubEnrollmentStatus=True, RapidDtrEnabled=True, TunnelConfigurationSyncEndpointUrl
(multi-string), HubHmac\\<bundle id> = KEY; --user-sync-url sets UserProfile\\TunnelConfigurationSyncEndpointUrl.
A sync URL needs three or more query parameters, the profile uuid being the value of the third.

Mono keeps HKLM in files: <DIR>/LocalMachine/<key path in lower case>/values.xml, DIR being
$MONO_REGISTRY_PATH, else /etc/mono/registry (what Mono uses). Values already
there are kept; Mono reads the file again each time the key is opened.
"""
import argparse, os, re, tempfile
import xml.etree.ElementTree as ET


def from_src(path, pattern):
    """A string as the client's source writes it (src/ of this repository), so it is written once."""
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", "src", path)) as f:
        return re.search(pattern, f.read()).group(1).replace("\\\\", "\\")


REGISTRY = os.environ.get("MONO_REGISTRY_PATH") or "/etc/mono/registry"
TUNNEL_KEY = from_src("VPNCommon/Util.cs", r'C_TUNNEL_REG_KEY = "([^"]*)"')
BUNDLE_ID = from_src("WebApi/TunnelAPIHandler.cs", r'ProcessHmacTokenRequest\("([^"]*)"\)')


def esc(text):
    return (text.replace("&", "&amp;").replace("<", "&lt;").replace(">", "&gt;")
            .replace('"', "&quot;").replace("'", "&apos;"))


def key_dir(root, path):
    """Mono's folder of an HKLM key: the path split at '\\', in lower case."""
    return os.path.join(root, "LocalMachine", *path.lower().split("\\"))


def set_values(root, path, values):
    """Puts values (name -> str or list of str) into the key, keeping the others."""
    folder = key_dir(root, path)
    os.makedirs(folder, exist_ok=True)
    file = os.path.join(folder, "values.xml")
    current = {}
    if os.path.exists(file):
        for v in ET.parse(file).getroot().iter("value"):
            current[v.get("name")] = (v.get("type"), v.text or "", [s.text or "" for s in v.iter("string")])
    for name, value in values.items():
        current[name] = ("string-array", "", value) if isinstance(value, list) else ("string", value, [])
    lines = ["<values>"]
    for name, (kind, text, items) in current.items():
        head = '<value name="%s"\ntype="%s"' % (esc(name), kind)
        if kind == "string-array":
            lines.append(head + ">\n" + "".join("<string>%s</string>\n" % esc(s) for s in items) + "</value>")
        else:
            lines.append(head + (">%s</value>" % esc(text) if text else "/>"))
    lines.append("</values>\n")
    fd, tmp = tempfile.mkstemp(dir=folder)
    with os.fdopen(fd, "w") as f:
        f.write("\n".join(lines))
    os.chmod(tmp, 0o644)
    os.replace(tmp, file)  # Mono never sees half a file
    for name, value in values.items():
        print("HKLM\\%s : %s = %r" % (path, name, value))


def main():
    ap = argparse.ArgumentParser(description="Enrollment UI / hub agent stand-in: registry values for TunnelClient.")
    ap.add_argument("--udid", required=True)
    ap.add_argument("--hmac", required=True)
    mode = ap.add_mutually_exclusive_group(required=True)
    mode.add_argument("--server", help="STC: the tunnel server (console) URL")
    mode.add_argument("--sync-url", help="hub: the device profile's configuration sync URL")
    ap.add_argument("--user-sync-url", help="hub: the user profile's configuration sync URL")
    ap.add_argument("--sync-interval", type=int, default=60, help="minutes between configuration syncs")
    args = ap.parse_args()

    interval = [str(args.sync_interval)]
    if args.server:
        set_values(REGISTRY, TUNNEL_KEY, {"ServerName": args.server.rstrip("/"), "DeviceUdid": args.udid,
                                          "Hmac": args.hmac, "EnrollmentStatus": "True", "TunnelConfigurationSyncInterval": interval})
        return
    set_values(REGISTRY, TUNNEL_KEY, {"DeviceUdid": args.udid, "HubEnrollmentStatus": "True",
                                      "RapidDtrEnabled": "True", "TunnelConfigurationSyncEndpointUrl": [args.sync_url],
                                      "TunnelConfigurationSyncInterval": interval})
    set_values(REGISTRY, TUNNEL_KEY + "\\HubHmac", {BUNDLE_ID: args.hmac})
    if args.user_sync_url:
        set_values(REGISTRY, TUNNEL_KEY + "\\UserProfile", {"TunnelConfigurationSyncEndpointUrl": [args.user_sync_url]})


if __name__ == "__main__":
    main()
