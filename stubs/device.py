#!/usr/bin/env python3
"""Stand-in for the servo drive on its serial line.

It makes a pseudo-terminal in raw mode, links it as COM<n> in the directory given (where the
program, run from that directory, opens it as its port) and answers the program's ASCII object
reads and its binary download frames. Each command it handles is printed as one line.
"""
import argparse
import os
import pty
import re
import select
import signal
import sys
import time
import tty

ACK, NAK = 0x06, 0x07
OBJECT_HEADERS = (0xC4, 0xC5, 0xC7)
DOWNLOAD_HEADERS = (0xD4, 0xD5, 0xD7)


def crc16(data):
    crc = 0
    for byte in data:
        top = (crc >> 8) & 0xFF
        step = top << 8
        for _ in range(8):
            step = ((step << 1) ^ 0x1021 if step & 0x8000 else step << 1) & 0xFFFF
        crc = step ^ ((crc << 8) & 0xFFFF) ^ byte
    return crc


def reply(status, code=0):
    frame = bytes([status, 0x01, code >> 8, code & 0xFF])
    crc = crc16(frame)
    return frame + bytes([crc >> 8, crc & 0xFF])


def little_endian(data, offset):
    return int.from_bytes(data[offset:offset + 4], 'little')


class Drive:
    def __init__(self, options):
        self.options = options
        self.objects = {'1.2': options.type1, '1.3': options.type2,
                        '1.8': options.version1, '1.9': options.version2}
        self.started = False
        self.size = None
        self.image = bytearray()
        self.complete = False
        self.polls_left = options.program_polls

    def read_object(self, line):
        match = re.fullmatch(r'(\d*)o(\d+\.\d+)', line)
        if not match:
            return None
        address, key = match.groups()
        if (address and int(address) != self.options.adr) or key not in self.objects:
            return None
        return (self.objects[key] + ('*' if address else '') + '\r').encode('latin-1')

    def frame(self, frame, headerlen):
        address = frame[1] if headerlen == 2 else None
        if address is not None and address != self.options.adr:
            return None, 'frame', 'not mine'
        if crc16(frame[:-2]) != int.from_bytes(frame[-2:], 'big'):
            return reply(NAK, 0xFF12), 'frame', 'bad CRC'
        payload = frame[headerlen:-2]
        if frame[0] in OBJECT_HEADERS and payload[3] == 0x02 and payload[4] == 0x11:
            self.started, self.size, self.image, self.complete = True, None, bytearray(), False
            self.polls_left = self.options.program_polls
            return reply(ACK), 'start', ''
        if frame[0] in OBJECT_HEADERS and payload[3] == 0x02 and payload[4] == 0x12:
            return self.end()
        if frame[0] in DOWNLOAD_HEADERS and payload[8] == 0x64:
            size = little_endian(payload, 17)
            name = bytes(payload[39:payload.index(0, 39)]).decode('latin-1')
            detail = 'size=%d name=%s' % (size, name)
            if not self.started:
                return reply(NAK, 0xFF24), 'init', detail
            if size > self.options.flash_size:
                return reply(NAK, 0xFF14), 'init', detail
            self.size = size
            return reply(ACK), 'init', detail
        if frame[0] in DOWNLOAD_HEADERS and payload[8] == 0x09:
            return reply(ACK), 'check', ''
        if frame[0] in DOWNLOAD_HEADERS and payload[8] in (0x03, 0x06):
            offset, last = little_endian(payload, 13), payload[8] == 0x06
            data = payload[17:17 + payload[10] - 4]
            detail = 'offset=%d size=%d last=%d' % (offset, len(data), last)
            if self.size is None:
                return reply(NAK, 0xFF24), 'block', detail
            if offset != len(self.image) or offset + len(data) > self.size:
                return reply(NAK, 0xFF07), 'block', detail
            if last and offset + len(data) != self.size:
                return reply(NAK, 0xFF07), 'block', detail
            self.image += data
            self.complete = last
            return reply(ACK), 'block', detail
        return reply(NAK, 0xFF10), 'frame', 'unknown command'

    def end(self):
        if not self.complete:
            return reply(NAK, 0xFF24), 'end', ''
        if self.polls_left > 0:
            self.polls_left -= 1
            return reply(NAK, 0xFF23), 'end', 'programming'
        self.started, self.size, self.complete = False, None, False
        if self.options.image:
            with open(self.options.image, 'wb') as file:
                file.write(self.image)
        if self.options.faulty_flash:
            return reply(NAK, 0xFF21), 'end', 'flash fault'
        return reply(ACK), 'end', 'programmed %d bytes' % len(self.image)


def answer_text(answer):
    if answer is None:
        return 'no answer'
    if answer[0] in (ACK, NAK) and len(answer) == 6:
        return 'ACK' if answer[0] == ACK else 'NAK %02X%02X' % (answer[2], answer[3])
    return answer.decode('latin-1').strip()


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('directory', help='where COM<n> is linked')
    parser.add_argument('--com', type=int, default=3)
    parser.add_argument('--adr', type=int, default=0, help='its RS485 address')
    parser.add_argument('--type1', default='C3S063V2', help='object 1.2, device type')
    parser.add_argument('--type2', default='F10I31T30', help='object 1.3, device type options')
    parser.add_argument('--version1', default='ECAT', help='object 1.8, firmware version')
    parser.add_argument('--version2', default='V1.00', help='object 1.9, firmware version')
    parser.add_argument('--flash-size', type=int, default=1 << 20)
    parser.add_argument('--program-polls', type=int, default=2,
                        help='end commands answered with NAK FF23 before programming ends')
    parser.add_argument('--faulty-flash', action='store_true')
    parser.add_argument('--late-lf', action='store_true',
                        help='an LF follows the CR of each object reply 50 ms later')
    parser.add_argument('--image', help='file that gets the received image')
    options = parser.parse_args()

    master, slave = pty.openpty()
    tty.setraw(slave)
    link = os.path.join(options.directory, 'COM%d' % options.com)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    drive = Drive(options)
    print('listening on %s' % link, flush=True)
    buffer = bytearray()
    try:
        while True:
            select.select([master], [], [])
            buffer += os.read(master, 4096)
            while buffer:
                if buffer[0] in OBJECT_HEADERS + DOWNLOAD_HEADERS:
                    headerlen = 1 if buffer[0] in (0xC4, 0xD4) else 2
                    if len(buffer) <= headerlen:
                        break
                    length = headerlen + buffer[headerlen] + 4
                    if len(buffer) < length:
                        break
                    frame, buffer = buffer[:length], buffer[length:]
                    answer, what, detail = drive.frame(frame, headerlen)
                    adr = frame[1] if headerlen == 2 else '-'
                    line = '%02X %s adr=%s %s' % (frame[0], what, adr, detail)
                else:
                    end = buffer.find(b'\r')
                    if end < 0:
                        break
                    command = buffer[:end].decode('latin-1')
                    buffer = buffer[end + 1:]
                    answer = drive.read_object(command)
                    line = 'read %s' % command
                if answer is not None:
                    os.write(master, answer)
                    if options.late_lf and line.startswith('read'):
                        time.sleep(0.05)
                        os.write(master, b'\n')
                print('%s -> %s' % (' '.join(line.split()), answer_text(answer)), flush=True)
    finally:
        os.remove(link)


if __name__ == '__main__':
    main()
