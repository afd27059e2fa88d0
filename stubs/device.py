#!/usr/bin/env python3
"""Stand-in for the sensor device, a plain one with what the program's code asks of it.

It opens a pseudo-terminal in raw mode, links it as /dev/ttyUSB<N> (this needs root) and answers
the program's text protocol, frames "#KEY=value" ended by "\\r" in UTF-8, from a state it keeps:
the identity query, the six settings, the factory reset, logging and the firmware update.

    python3 stubs/device.py N [--firmware HHLL]
"""
import argparse
import os
import pty
import select
import signal
import sys
import time
import tty

FACTORY = {'SENS': 50, 'DETT': 10, 'NSTI': 5, 'CHAT': 500, 'HRNS': 30, 'HRNT': 3}
OUT_MODE, HORN_MODE = 1, 0
MODE_SLAVE, MODE_BOOTLOADER = 1, 2  # eDeviceOperationMode
FS_BOOT = 1  # eAPPStatus
TRC_CAPT, TRC_ERAS, TRC_SUCC = 1, 3, 4  # eTransactions


def crc16_modbus(data):
    crc = 0xFFFF
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


class Device:
    def __init__(self, firmware):
        self.firmware = firmware
        self.settings = dict(FACTORY)
        self.mode = MODE_SLAVE
        self.captured = False
        self.image = {}
        self.logging = False
        self.started = time.time()

    def identity(self):
        fields = ''.join('#%s=%d' % item for item in self.settings.items())
        return '#DETY=01#DEVI=01#MODE=%X#FIRM=%04X%s#OUTS=%d#HRSE=%d' % (
            self.mode, self.firmware, fields, OUT_MODE, HORN_MODE)

    def answer(self, command):
        """The answer to one command, without its "\\r", or None."""
        key, value = command[1:5], command[6:]
        if command == '#GETA?':
            return self.identity()
        if key in self.settings and command[5:6] == '=':
            self.settings[key] = int(value)
            return '#%s=%d' % (key, self.settings[key])
        if command == '#REFA=1':
            self.settings = dict(FACTORY)
            return command
        if key == 'LOGG':
            self.logging = value == '1'
            return command
        if command == '#SWBT=1' and self.mode == MODE_SLAVE:
            self.mode, self.captured = MODE_BOOTLOADER, False
            return '#CONF=%d' % FS_BOOT
        if self.mode != MODE_BOOTLOADER:
            return None
        if command == '#BINI=1':
            self.captured = True
            return '#BCMD=%d' % TRC_CAPT
        if command == '#ERAS=1':
            self.image.clear()
            return '#BCMD=%d' % TRC_ERAS
        if command.startswith('#FLSH:'):
            record = command[6:]
            address, data, crc = record[:8], record[9:41], record[42:46]
            if crc16_modbus(bytes.fromhex(address + data)) != int(crc, 16):
                return '#BERR=01'
            self.image[address] = data
            return '#VERI:' + record
        if key == 'DONE':
            self.firmware, self.mode = int(value, 16), MODE_SLAVE
            return '#BCMD=%d' % TRC_SUCC
        return None

    def unasked(self):
        """What it sends now and then by itself: the bootloader's call, or a log line."""
        if self.mode == MODE_BOOTLOADER and not self.captured:
            return '#BCMD=%d' % TRC_CAPT
        if self.logging:
            return '#LOGV=uptime %d s, sensitivity %d, horn %d' % (
                time.time() - self.started, self.settings['SENS'], self.settings['HRNS'])
        return None


def main():
    parser = argparse.ArgumentParser(description='Stand-in for the sensor device on /dev/ttyUSB<N>')
    parser.add_argument('number', type=int)
    parser.add_argument('--firmware', default='0102', help='firmware version as HHLL hex')
    args = parser.parse_args()

    link = '/dev/ttyUSB%d' % args.number
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print('device on', link, flush=True)

    device = Device(int(args.firmware, 16))
    pending = b''
    last = time.time()
    try:
        while True:
            if select.select([master], [], [], 0.2)[0]:
                pending += os.read(master, 4096)
                while b'\r' in pending:
                    line, pending = pending.split(b'\r', 1)
                    reply = device.answer(line.decode('utf-8', 'replace').strip('\n'))
                    if reply is not None:
                        os.write(master, (reply + '\r').encode('utf-8'))
            if time.time() - last >= 1:
                last = time.time()
                message = device.unasked()
                if message:
                    os.write(master, (message + '\r').encode('utf-8'))
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(link)


if __name__ == '__main__':
    main()
