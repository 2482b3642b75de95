#!/usr/bin/env python3
"""Stand-in for the serial scale that src/Satis/TeraziServis.cs reads (a device; not a vendor's code).

It opens a pseudo-terminal pair, links its serial end to a path (default /tmp/terazi) and keeps
sending weight lines there every 40 ms, in the format TeraziServis.Ayristir parses:
"U     1,230 kg\\r\\n" for 0.6 s after the weight changes (unstable), then "S     1,230 kg\\r\\n" (stable).
Point the program at it with the settings TeraziAktif=1, TeraziPort=<the link path> (TeraziBaud
is accepted as given: a pseudo-terminal has no line speed).

    python3 stubs/Terazi/terazi.py [--baglanti /tmp/terazi] [--kg 1,230] [--kg-dosya FILE]

--kg sets the weight; --kg-dosya names a file re-read each cycle (one number, "1,230" or "1.230"),
so a test or a person can put another item on the scale while it runs (echo 0,750 > FILE).
Stops on SIGINT/SIGTERM and removes its link.
Mono 6.8 cannot open a pseudo-terminal as a serial port on today's kernels (mono/mono#21203):
start the program with LD_PRELOAD=<dir of CyvoDor.exe>/libterazipty.so (see terazipty.c).
"""
import argparse
import errno
import fcntl
import os
import pty
import signal
import struct
import sys
import termios
import time
import tty


def kg_oku(metin):
    try:
        return float(metin.strip().replace(",", "."))
    except ValueError:
        return None


def satir(kg, kararli):
    deger = f"{abs(kg):.3f}".replace(".", ",")
    isaret = ("S" if kararli else "U") if kg >= 0 else "-"
    return f"{isaret}{deger:>10} kg\r\n".encode("ascii")


def main():
    ap = argparse.ArgumentParser(description="Seri terazi stand-in'i (pty)")
    ap.add_argument("--baglanti", default="/tmp/terazi", help="seri ucun bağlanacağı yol (TeraziPort)")
    ap.add_argument("--kg", default="0,000", help="başlangıç ağırlığı")
    ap.add_argument("--kg-dosya", help="her turda yeniden okunan ağırlık dosyası")
    ap.add_argument("--aralik-ms", type=int, default=40)
    a = ap.parse_args()

    ana, uc = pty.openpty()
    tty.setraw(uc)
    os.set_blocking(ana, False)
    uc_ad = os.ttyname(uc)
    try:
        os.unlink(a.baglanti)
    except FileNotFoundError:
        pass
    os.symlink(uc_ad, a.baglanti)

    def bitir(*_):
        try:
            os.unlink(a.baglanti)
        except FileNotFoundError:
            pass
        sys.exit(0)

    signal.signal(signal.SIGINT, bitir)
    signal.signal(signal.SIGTERM, bitir)
    print(f"terazi: {a.baglanti} -> {uc_ad}", flush=True)

    kg = kg_oku(a.kg) or 0.0
    degisti = time.monotonic()
    while True:
        if a.kg_dosya:
            try:
                with open(a.kg_dosya) as f:
                    yeni = kg_oku(f.read())
                if yeni is not None and yeni != kg:
                    kg, degisti = yeni, time.monotonic()
            except FileNotFoundError:
                pass
        kararli = time.monotonic() - degisti >= 0.6
        # Lines nobody has read yet are dropped past two, so a program that opens the port later
        # reads the weight of now, not a backlog.
        bekleyen = struct.unpack("i", fcntl.ioctl(uc, termios.FIONREAD, b"\0\0\0\0"))[0]
        if bekleyen > 64:
            termios.tcflush(uc, termios.TCIFLUSH)
        try:
            os.write(ana, satir(kg, kararli))
        except OSError as e:
            if e.errno not in (errno.EAGAIN, errno.EWOULDBLOCK, errno.EIO):
                raise
            termios.tcflush(uc, termios.TCIFLUSH)
        # Whatever the program sends to the scale is read and dropped.
        try:
            os.read(ana, 1024)
        except OSError:
            pass
        time.sleep(a.aralik_ms / 1000)


if __name__ == "__main__":
    main()
