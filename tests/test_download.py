"""Each job of the download tool, run as a user runs it: the built program under mono and
xvfb-run, with stubs/device.py linked as COM3 in a fresh directory."""
import os
import signal
import subprocess
import sys
import time
from pathlib import Path

import pytest
from Xlib import X, display, protocol

ROOT = Path(__file__).resolve().parent.parent
EXE = ROOT / 'bin' / 'Release' / 'net48' / 'ECAT_FWDOWNLOAD.exe'
STUBS = ROOT / 'stubs'
BOUND = 120  # seconds; the machines are shared and noisy


class Run:
    def __init__(self, directory, size, device_options, arguments):
        self.directory = directory
        self.firmware = os.urandom(size) if size is not None else None
        if self.firmware is not None:
            (directory / 'FW.BIN').write_bytes(self.firmware)
        self.device_log = directory / 'device.log'
        self.device = subprocess.Popen(
            [sys.executable, STUBS / 'device.py', directory, '--com', '3',
             '--image', directory / 'RECEIVED.BIN', *device_options],
            stdout=self.device_log.open('w'), stderr=subprocess.STDOUT)
        self.wait_until(lambda: 'listening' in self.device_log.read_text())
        environment = dict(os.environ, LD_PRELOAD=str(STUBS / 'libserialline.so'),
                           LD_LIBRARY_PATH=str(STUBS))
        self.output = directory / 'program.out'
        self.program = subprocess.Popen(
            ['xvfb-run', '-a', 'mono', EXE, 'com=3', 'firmware=FW.BIN', 'logfile=LOG.TXT',
             *arguments],
            cwd=directory, env=environment, stdout=self.output.open('w'),
            stderr=subprocess.STDOUT, start_new_session=True)

    def device_lines(self):
        return self.device_log.read_text().splitlines()[1:]

    def wait_until(self, condition):
        deadline = time.time() + BOUND
        while not condition():
            assert time.time() < deadline, 'timed out'
            time.sleep(0.2)

    def exit_code(self):
        return self.program.wait(BOUND)

    def log(self):
        return (self.directory / 'LOG.TXT').read_text().splitlines()

    def received(self):
        return (self.directory / 'RECEIVED.BIN').read_bytes()

    def blocks(self):
        return [line.split(' -> ')[0].split(' ', 3)[3] for line in self.device_lines()
                if ' block ' in line]

    def still_running_after(self, seconds):
        time.sleep(seconds)
        return self.program.poll() is None

    def close_window(self):
        """Sends the program's window the request that a window manager's close button sends."""
        mono = subprocess.check_output(['pgrep', '-s', str(self.program.pid), 'mono']).split()[0]
        environment = dict(entry.split('=', 1) for entry in
                           Path('/proc/%s/environ' % mono.decode()).read_text().split('\0')
                           if '=' in entry)
        os.environ['XAUTHORITY'] = environment['XAUTHORITY']
        screen = display.Display(environment['DISPLAY'])
        delete = screen.intern_atom('WM_DELETE_WINDOW')
        for window in screen.screen().root.query_tree().children:
            if (window.get_wm_name() or '').startswith('ECAT_FWDOWNLOAD'):
                window.send_event(protocol.event.ClientMessage(
                    window=window, client_type=screen.intern_atom('WM_PROTOCOLS'),
                    data=(32, [delete, X.CurrentTime, 0, 0, 0])))
        screen.close()

    def stop(self):
        if self.program.poll() is None:
            os.killpg(self.program.pid, signal.SIGTERM)
            self.program.wait(BOUND)
        if self.device.poll() is None:
            self.device.terminate()
            self.device.wait(BOUND)


@pytest.fixture
def run(tmp_path):
    runs = []

    def start(size=450, device=(), arguments=()):
        runs.append(Run(tmp_path, size, device, arguments))
        return runs[-1]
    yield start
    for started in runs:
        started.stop()


@pytest.mark.parametrize('size, blocks', [
    (450, ['offset=0 size=200 last=0', 'offset=200 size=200 last=0',
           'offset=400 size=50 last=1']),
    (400, ['offset=0 size=200 last=0', 'offset=200 size=200 last=1']),
])
def test_download_and_programming_succeed(run, size, blocks):
    download = run(size)
    assert download.exit_code() == 0
    log = download.log()
    assert 'C3Device = C3S063V2F10I31T30' in log
    assert 'FileSize=%dbytes' % size in log
    assert log[-1].startswith('Download succesfully finished')
    assert download.received() == download.firmware
    assert download.blocks() == blocks


@pytest.mark.parametrize('arguments, headers', [
    (['adr=5'], {'C5', 'D5'}),
    (['adr=5', 'usegateway'], {'C7', 'D7'}),
])
def test_addressed_download(run, arguments, headers):
    download = run(device=['--adr', '5'], arguments=arguments)
    assert download.exit_code() == 0
    lines = download.device_lines()
    assert lines[0] == 'read 5o1.2 -> C3S063V2*'
    assert 'C3Device = C3S063V2F10I31T30' in download.log()
    assert {line[:2] for line in lines if not line.startswith('read')} == headers
    assert download.received() == download.firmware


def test_programming_fails(run):
    download = run(device=['--faulty-flash'])
    assert download.exit_code() == 2
    assert download.log()[-1] == 'ERROR: programming failed'


@pytest.mark.parametrize('device', [['--flash-size', '400'], ['--flash-size', '400', '--late-lf']])
def test_refused_download_closes_with_exit_code_1(run, device):
    failed = run(device=device)
    assert failed.exit_code() == 1
    assert failed.device_lines()[-1] == 'D4 init adr=- size=450 name=FW.BIN -> NAK FF14'
    assert failed.log()[-1] == 'ERROR: download failed'


@pytest.mark.parametrize('size, device, last_seen', [
    (None, [], None),
    (450, ['--type2', 'F10T30'], 'read o1.9'),
])
def test_run_halts_with_window_open(run, size, device, last_seen):
    halted = run(size, device)
    if last_seen:
        halted.wait_until(lambda: last_seen in halted.device_log.read_text())
    assert halted.still_running_after(8)
    lines = halted.device_lines()
    if last_seen is None:
        assert lines == []
    else:
        assert all(line.startswith('read') for line in lines)
    halted.close_window()
    assert halted.exit_code() == 1


def test_calling_program_window_is_locked_and_unlocked(run):
    caller = subprocess.Popen(['sleep', str(BOUND)])
    try:
        download = run(arguments=['prc=%d' % caller.pid])
        assert download.exit_code() == 0
    finally:
        caller.kill()
    calls = [line for line in download.output.read_text().splitlines()
             if line.startswith('EnableWindow')]
    assert [call.split(', ')[1] for call in calls] == ['0)', '1)']
