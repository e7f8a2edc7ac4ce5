#!/usr/bin/env python3
# Stand-in for the module: not the real device, only enough of its serial side for the
# program's tests. It opens a pseudo-terminal, links the slave at the given path and answers
# "version" with its name line, its build line and "Ready"; it prints each command it gets.
# Usage: module_device.py PATH [NAME [STAMP]]
import os
import pty
import sys
import tty

path = sys.argv[1]
name = sys.argv[2] if len(sys.argv) > 2 else "Melody Audio"
stamp = sys.argv[3] if len(sys.argv) > 3 else "20240101_120000"

master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(path):
	os.remove(path)
os.symlink(os.ttyname(slave), path)
print("listening on", path, flush=True)

pending = b""
while True:
	pending += os.read(master, 4096)
	*commands, pending = pending.split(b"\r")
	# Image bytes written to the port carry no command; keep only a short tail of them.
	pending = pending[-64:]
	for command in commands:
		command = command.decode("ascii", "replace").strip()
		if command == "version":
			print(command, flush=True)
			os.write(master, (name + "\r\nBuild: " + stamp + "\r\nReady\n\r").encode("ascii"))
		elif command == "DFU":
			print(command, flush=True)
