"""Pseudo-terminal for the serial-device stand-ins in stubs/.

open_pty(path) opens a pty in raw mode and links its slave side at path (e.g. /tmp/ttyPRN),
which the program's settings then name as the COM port. The slave stays open here too, so the
master does not fail while the program has the port closed.
"""
import os
import tty


def open_pty(path):
    master, slave = os.openpty()
    tty.setraw(master)
    tty.setraw(slave)
    if os.path.lexists(path):
        os.remove(path)
    os.symlink(os.ttyname(slave), path)
    return master, slave
