#!/usr/bin/env python3
"""Stand-in for the device's boot loader, not the real device: answers the loader's line protocol
on a pseudo-terminal linked at PORT_LINK, keeps what it is sent in memory and prints each request.
Usage: device.py PORT_LINK [CHIP]"""
import base64, os, sys, tty

link, chip = sys.argv[1], (sys.argv[2:] + ["Any"])[0]
master, terminal = os.openpty()  # the terminal side stays open here, so the port can reopen
tty.setraw(terminal)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(terminal), link)
images, keys, fec = {}, {}, b""

def answer(command, *fields):
    global fec
    if command == "CONNECT" and "Any" not in (chip, fields[0]) and fields[0] != chip:
        return "ERROR chip is " + chip
    if command == "ERASE":
        images.clear(); keys.clear(); fec = b""
    elif command == "IMAGE":
        images[fields[0]] = base64.b64decode(fields[1])
    elif command == "SETKEY":
        keys[fields[0], fields[1]] = fields[2]
    elif command == "GETKEYS":
        return " ".join(["OK"] + [f"{c} {k} {v}" for (c, k), v in keys.items() if fields in ((), (c,))])
    elif command == "SETFEC":
        fec = base64.b64decode(fields[0])
    elif command == "GETFEC":
        return "OK " + base64.b64encode(fec).decode()
    elif command != "CONNECT":
        return "ERROR unknown request " + command
    return "OK"

print("device on", link, flush=True)
for line in os.fdopen(master, "rb"):
    request = line.decode().strip()
    print(request[:60], flush=True)
    if request and request != "END":
        os.write(master, (answer(*request.split(" ")) + "\n").encode())
