using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.IO.Ports;

namespace ECAT_FWDOWNLOAD
{
    public partial class mainForm : Form
    {
        const byte cRSP = 0x05;
        /// <summary>
        /// In binary mode the first reply byte is compared with cACK and cNAK; any other first byte
        /// counts as a frame error.
        /// </summary>
        const byte cACK = 0x06;
        const byte cNAK = 0x07;
        /// <summary>
        /// Reply wait in milliseconds for the start, init and check frames; also the initial
        /// comTimeout used by COM_RD_OBJ.
        /// </summary>
        const int iComDefaultTimeout = 2000;
        // Mono's SerialPort neither raises DataReceived on Linux nor implements DiscardNull.
        static readonly bool COM_ON_MONO = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Used only by C3MGR2_EnableWindow to disable or re-enable the main window of another
        /// process.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool EnableWindow(IntPtr hwnd, bool enable);

        String[] ProgramArgs;
        private string LogFilepath;
        // Firmware File
        private string FW_FilePath;
        /// <summary>
        /// Set in ACTION_DoDownload before COM_ECAT_InitFileDownloadCommand writes it into the size
        /// field and before the block loop uses it as its end, so the file must be opened first.
        /// </summary>
        private int FW_FileSize;
        private System.IO.FileStream FW_FileStream;
        // program Params
        private bool NoHaltOnError;
        /// <summary>
        /// Concatenation of the answers to objects 1.2 and 1.3; Load starts the download only when
        /// it contains "I31".
        /// </summary>
        private String C3_DeviceType;
        private String C3_FirmwareVersion;
        /// <summary>
        /// Stays null unless a PRC= argument gives an id above zero; C3MGR2_EnableWindow swallows
        /// the exception a null value causes.
        /// </summary>
        private Process C3Mgr2Process;
        // SPort
        private static AutoResetEvent COM_WarteAufAntwort = new AutoResetEvent(false);
        /// <summary>
        /// Tells the receive handler how to parse: ASCII text ending at a CR, or a binary reply
        /// frame. Until the first COM_ResetAnswerVars comMode is 0, which matches neither branch,
        /// so bytes that arrive then stay unread in the port.
        /// </summary>
        public enum COM_MODE { C3_RD_OBJ_ASCII = 1, C3_WAIT_RESPONSE = 2 }
        /// <summary>
        /// 0 selects the one-byte direct prefix and sends ASCII commands without an address;
        /// gateway mode writes this value into the frame even when it is 0.
        /// </summary>
        private byte COM_RS485_ADR;
        private byte COM_PORTNO;
        private bool COM_USE_GATEWAY;
        /// <summary>
        /// comCurrentAnswer gathers the printable characters of the reply chunk by chunk;
        /// comLastAnswer takes a copy once the CR arrives and is what COM_RD_OBJ returns.
        /// </summary>
        private String comCurrentAnswer;
        private String comLastAnswer;
        private String comLastCommand;
        private String comLastC3ErrorStr;
        /// <summary>
        /// 0 means ACK; a NAK stores the 16-bit code from the reply; 0x00010000 marks a frame error
        /// and 0x00010001 a timeout, both above any value two reply bytes can give.
        /// </summary>
        private int comLastC3Error;
        /// <summary>
        /// Shared between sends: COM_SendFrame and COM_SendFlashDownloadEndCommand overwrite it,
        /// and COM_RD_OBJ waits with whatever value the last binary send left.
        /// </summary>
        private int comTimeout;
        private COM_MODE comMode;
        /// <summary>
        /// 256 bytes, matching the port's ReadBufferSize; COM_InputbufferPtr counts the bytes
        /// stored since the last reset.
        /// </summary>
        private byte[] COM_Inputbuffer;
        private int COM_InputbufferPtr;
        private uint[] CRC16_table;
        /// <summary>
        /// startt is taken when the download begins and stopt when the end command succeeds; their
        /// difference is shown on success.
        /// </summary>
        private DateTime startt;
        private DateTime stopt;


        public mainForm(String[] args)
        {
            InitializeComponent();
            // Arguments are kept so the loop below can scan them; the window title is built from
            // product and machine data only.
            ProgramArgs = args;
            // initialize args
            C3Mgr2Process = null;
            this.LogFilepath = "";
            this.NoHaltOnError = false;

            this.Text = System.Windows.Forms.Application.ProductName
                + " V" + System.Windows.Forms.Application.ProductVersion
                + "  <<" + SystemInformation.UserName
                + "/" + Environment.MachineName
                + ">> "
                + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();

            this.COM_USE_GATEWAY = false;

            for (int i = 0; i < ProgramArgs.Length; i++)
            {
                // Keys are matched on the upper-cased argument, so "com=3" works like "COM=3", and
                // every value taken from it, paths included, is upper case as well.
                String arg = ProgramArgs[i].ToUpper();
                if (arg.Contains("COM="))
                {
                    // The Substring offsets equal the key lengths, so a value is everything after
                    // a key that starts the argument; "COM=3" gives port 3, "ADR=5" gives address
                    // 5. Byte.Parse throws on values outside 0..255.
                    this.COM_PORTNO = Byte.Parse(arg.Substring(4));
                }
                else if (arg.Contains("ADR="))
                {
                    this.COM_RS485_ADR = Byte.Parse(arg.Substring(4));
                }
                else if (arg.Contains("USEGATEWAY"))
                {
                    this.COM_USE_GATEWAY = true;
                }
                else if (arg.Contains("FIRMWARE="))
                {
                    // The path is upper case here, so the file name later sent in the init frame
                    // is upper case too.
                    FW_FilePath = arg.Substring(9);
                }
                else if (arg.Contains("LOGFILE="))
                {
                    this.LogFilepath = arg.Substring(8);
                }
                else if (arg.Contains("NOHALTONERROR"))
                {
                    this.NoHaltOnError = true;
                }
                else if (arg.Contains("PRC="))
                {
                    // The id of the process whose main window is disabled during the download; 0
                    // or less leaves C3Mgr2Process null.
                    int _pid = Int32.Parse(arg.Substring(4));
                    if (_pid > 0)
                    {
                        C3Mgr2Process = Process.GetProcessById(_pid);
                    }
                }
            }

            // Must follow InitializeComponent, because COM_InitVars attaches the receive handler
            // to sPort, which InitializeComponent creates.
            COM_InitVars();
        }

        private void mainForm_Load(object sender, EventArgs e)
        {
            // Port settings are applied before the file check and before opening, since the port
            // name can only change while the port is closed.
            COM_InitInterface(this.COM_PORTNO);

            // A missing file sets exit code 1 and returns without opening the port or starting the
            // timer.
            if (!File.Exists(FW_FilePath))
            {
                GUI_SetRedStatusText("ERROR: firmware file not found");
                Environment.ExitCode = 1;
                return;
            }

            if (COM_OpenInterface())
            {
                GUI_SetYellowStatusText("Try connecting device");

                int r11_result = 0;
                int r12_result = 0;
                // On a timeout COM_RD_OBJ returns a "TIMEOUT: ..." text, which does not contain
                // "I31", so a silent device ends in the error branch below.
                this.C3_DeviceType = this.COM_RD_OBJ(0x0001, 0x0002, out r11_result);
                this.C3_DeviceType += this.COM_RD_OBJ(0x0001, 0x0003, out r12_result);
                if ((r11_result == 0) && (r12_result == 0))
                {
                    LOG_AddText("C3Device = " + this.C3_DeviceType);
                }

                if (this.C3_DeviceType.Contains("I31"))
                {
                    // Step 1 (the download) runs from the timer tick after 1000 ms, on the UI
                    // thread, once Load has returned.
                    TIMER_Start(1, 1000);
                }
                else
                {
                    GUI_SetRedStatusText("ERROR: no ETHERCAT device found");
                    Environment.ExitCode = 1;
                }

                // The firmware version objects 1.8 and 1.9 are read and logged whether or not the
                // device check passed.
                string _fwver1 = COM_RD_OBJ(0x0001, 0x0008, out r11_result);
                string _fwver2 = COM_RD_OBJ(0x0001, 0x0009, out r12_result);
                LOG_AddText("Old EtherCat firmware = " + _fwver1 + " " + _fwver2);
            }
            else
            {
                GUI_SetRedStatusText("ERROR: could not open com port " +
                    this.COM_PORTNO.ToString());
                Environment.ExitCode = 1;
            }

        }
    
        /// <summary>
        /// The Tag carries the step number that timer1_Tick reads back; the tick stops the timer
        /// first, so each start gives exactly one tick.
        /// </summary>
        private void TIMER_Start(int id, int interval)
        {
            timer1.Interval = interval;
            timer1.Tag = id;
            timer1.Start();
        }

        /// <summary>
        /// Two upper-case hex digits and a space per byte, e.g. {0x0A, 0xFF} gives "0A FF " with a
        /// trailing space.
        /// </summary>
        public String CONV_BUFFER_TO_HEXSTR(byte[] buffer, int offset, int buflen)
        {
            String returnstr = "";
            foreach(byte c in buffer.Skip(offset).Take(buflen))
            {
                returnstr += string.Format("{0:X2} ", c);
            }
            return returnstr;
        }
        /// <summary>
        /// Keeps only bytes above 0x20, each cast straight to a char, so space, CR, LF and other
        /// control bytes are dropped; bytes 'A', ' ', 'B', 0x0D give "AB".
        /// </summary>
        public String CONV_BUFFER_TO_STR(byte[] buffer, int offset, int buflen)
        {
            String returnstr = "";
            foreach (byte c in buffer.Skip(offset).Take(buflen))
            {
                if (c > 0x20)
                {
                    returnstr = returnstr + (char)c;
                }
            }
            return returnstr;
        }
        /// <summary>
        /// Scans only the first buflen bytes, so the receive handler can ask whether a CR existed
        /// before or after the newest chunk.
        /// </summary>
        public bool BufferContains_CR(byte[] buffer, int buflen)
        {
            for (int i = 0; i < buflen; i++)
            {
                if (buffer[i] == 0x0D)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Stores dw little-endian: 0x12345678 at offset 13 writes 78 56 34 12 into bytes 13..16,
        /// unlike the CRC, which frames store high byte first.
        /// </summary>
        public void BUFFER_Fill(byte[] buffer, int offset, uint dw)
        {
            buffer[offset + 3] = (byte)((dw >> 24) & 0xFF);
            buffer[offset + 2] = (byte)((dw >> 16) & 0xFF);
            buffer[offset + 1] = (byte)((dw >> 8) & 0xFF);
            buffer[offset + 0] = (byte)((dw >> 0) & 0xFF);
        }
        /// <summary>
        /// Called before each send so the handler parses the reply in the matching mode from buffer
        /// position 0 and the wait ignores a signal left from an earlier reply. It clears all of
        /// COM_Inputbuffer.
        /// </summary>
        public void COM_ResetAnswerVars(COM_MODE commode)
        {
            this.comMode = commode;
            this.comCurrentAnswer = "";
            this.COM_InputbufferPtr = 0;
            COM_WarteAufAntwort.Reset();
            for (int i = 0; i < this.COM_Inputbuffer.Length; i++)
            {
                this.COM_Inputbuffer[i] = 0x00;
            }
        }
        private void COM_InitVars()
        {
            // Lookup table for CRC_CalcNewCRC16, indexed by the high byte of the running CRC;
            // every frame's CRC depends on these values.
            this.CRC16_table = new uint[256] {
	            0x0000, 0x1021, 0x2042, 0x3063, 0x4084, 0x50A5, 0x60C6, 0x70E7,
	            0x8108, 0x9129, 0xA14A, 0xB16B, 0xC18C, 0xD1AD, 0xE1CE, 0xF1EF,
	            0x1231, 0x0210, 0x3273, 0x2252, 0x52B5, 0x4294, 0x72F7, 0x62D6,
	            0x9339, 0x8318, 0xB37B, 0xA35A, 0xD3BD, 0xC39C, 0xF3FF, 0xE3DE,
	            0x2462, 0x3443, 0x0420, 0x1401, 0x64E6, 0x74C7, 0x44A4, 0x5485,
	            0xA56A, 0xB54B, 0x8528, 0x9509, 0xE5EE, 0xF5CF, 0xC5AC, 0xD58D,
	            0x3653, 0x2672, 0x1611, 0x0630, 0x76D7, 0x66F6, 0x5695, 0x46B4,
	            0xB75B, 0xA77A, 0x9719, 0x8738, 0xF7DF, 0xE7FE, 0xD79D, 0xC7BC,
	            0x48C4, 0x58E5, 0x6886, 0x78A7, 0x0840, 0x1861, 0x2802, 0x3823,
	            0xC9CC, 0xD9ED, 0xE98E, 0xF9AF, 0x8948, 0x9969, 0xA90A, 0xB92B,
	            0x5AF5, 0x4AD4, 0x7AB7, 0x6A96, 0x1A71, 0x0A50, 0x3A33, 0x2A12,
	            0xDBFD, 0xCBDC, 0xFBBF, 0xEB9E, 0x9B79, 0x8B58, 0xBB3B, 0xAB1A,
	            0x6CA6, 0x7C87, 0x4CE4, 0x5CC5, 0x2C22, 0x3C03, 0x0C60, 0x1C41,
	            0xEDAE, 0xFD8F, 0xCDEC, 0xDDCD, 0xAD2A, 0xBD0B, 0x8D68, 0x9D49,
	            0x7E97, 0x6EB6, 0x5ED5, 0x4EF4, 0x3E13, 0x2E32, 0x1E51, 0x0E70,
	            0xFF9F, 0xEFBE, 0xDFDD, 0xCFFC, 0xBF1B, 0xAF3A, 0x9F59, 0x8F78,
	            0x9188, 0x81A9, 0xB1CA, 0xA1EB, 0xD10C, 0xC12D, 0xF14E, 0xE16F,
	            0x1080, 0x00A1, 0x30C2, 0x20E3, 0x5004, 0x4025, 0x7046, 0x6067,
	            0x83B9, 0x9398, 0xA3FB, 0xB3DA, 0xC33D, 0xD31C, 0xE37F, 0xF35E,
	            0x02B1, 0x1290, 0x22F3, 0x32D2, 0x4235, 0x5214, 0x6277, 0x7256,
	            0xB5EA, 0xA5CB, 0x95A8, 0x8589, 0xF56E, 0xE54F, 0xD52C, 0xC50D,
	            0x34E2, 0x24C3, 0x14A0, 0x0481, 0x7466, 0x6447, 0x5424, 0x4405,
	            0xA7DB, 0xB7FA, 0x8799, 0x97B8, 0xE75F, 0xF77E, 0xC71D, 0xD73C,
	            0x26D3, 0x36F2, 0x0691, 0x16B0, 0x6657, 0x7676, 0x4615, 0x5634,
	            0xD94C, 0xC96D, 0xF90E, 0xE92F, 0x99C8, 0x89E9, 0xB98A, 0xA9AB,
	            0x5844, 0x4865, 0x7806, 0x6827, 0x18C0, 0x08E1, 0x3882, 0x28A3,
	            0xCB7D, 0xDB5C, 0xEB3F, 0xFB1E, 0x8BF9, 0x9BD8, 0xABBB, 0xBB9A,
	            0x4A75, 0x5A54, 0x6A37, 0x7A16, 0x0AF1, 0x1AD0, 0x2AB3, 0x3A92,
	            0xFD2E, 0xED0F, 0xDD6C, 0xCD4D, 0xBDAA, 0xAD8B, 0x9DE8, 0x8DC9,
	            0x7C26, 0x6C07, 0x5C64, 0x4C45, 0x3CA2, 0x2C83, 0x1CE0, 0x0CC1,
	            0xEF1F, 0xFF3E, 0xCF5D, 0xDF7C, 0xAF9B, 0xBFBA, 0x8FD9, 0x9FF8,
	            0x6E17, 0x7E36, 0x4E55, 0x5E74, 0x2E93, 0x3EB2, 0x0ED1, 0x1EF0
        };
            // Attached once, since COM_InitVars runs only from the constructor; the handler
            // decides what to do from comMode.
            this.sPort.DataReceived += new SerialDataReceivedEventHandler(COM_DataReceivedFromDevice);
            if (COM_ON_MONO)
            {
                // The background thread ends with the process and polls the port because Mono does
                // not raise DataReceived.
                new Thread(COM_PollDataReceived) { IsBackground = true }.Start();
            }
            // Allocated here, so COM_ResetAnswerVars and the handler must not run before the
            // constructor.
            this.COM_Inputbuffer = new byte[256];
            this.COM_InputbufferPtr = 0;
            this.comTimeout = iComDefaultTimeout;
        }
        /// <summary>
        /// Under Mono this background thread calls the handler whenever bytes wait on the open
        /// port, as DataReceived does on Windows.
        /// </summary>
        private void COM_PollDataReceived()
        {
            while (true)
            {
                try
                {
                    // BytesToRead throws when the port is closed between the two checks; the catch
                    // below swallows that and polling goes on.
                    if (this.sPort.IsOpen && this.sPort.BytesToRead > 0)
                    {
                        COM_DataReceivedFromDevice(this.sPort, null);
                        // Skipping the sleep lets several chunks that arrive back to back be read
                        // without a 1 ms pause between them.
                        continue;
                    }
                }
                catch { } // the port was closed meanwhile
                Thread.Sleep(1);
            }
        }
        /// <summary>
        /// Shifts the running CRC left by 8, XORs in the table entry chosen by bits 8..15 and XORs
        /// the new byte into the low end. Bits above 16 build up in the uint but never flow back
        /// into the index or the low 16 bits, and callers store only bits 8..15 and 0..7.
        /// </summary>
        private UInt32 CRC_CalcNewCRC16(UInt32 crc16, UInt32 value)
        {
            return CRC16_table[(crc16 >> 8) & 0x00FF] ^ (crc16 << 8) ^ value;
        }
        /// <summary>
        /// Starts at 0 and folds in the first size bytes, prefix bytes included; each byte is
        /// widened to a uint by the foreach.
        /// </summary>
        private UInt32 CRC_CalcCRC16(byte[] arrayofbyte, int size)
        {
            UInt32 result = 0;
            foreach (UInt32 i in arrayofbyte.Take(size))
            {
                result = CRC_CalcNewCRC16(result, i);
            }
            return result;
        }
        public void COM_InitInterface(int comportno)
        {
            // Closing first is needed because SerialPort refuses a new PortName while it is open.
            if (this.sPort.IsOpen)
            {
                this.sPort.Close();
            }
            this.sPort.BaudRate = 115200;
            // Port 3 gives "COM3"; without a COM= argument COM_PORTNO is 0 and the name is "COM0".
            this.sPort.PortName = "COM" + comportno.ToString();
            if (!COM_ON_MONO) { this.sPort.DiscardNull = false; }
            this.sPort.DataBits = 8;
            this.sPort.StopBits = StopBits.One;
            this.sPort.Parity = Parity.None;
            this.sPort.Handshake = Handshake.None;
            if (!COM_ON_MONO) { this.sPort.DiscardNull = false; }
            // Both buffers are 256 bytes; WriteTimeout -1 lets writes block without limit.
            this.sPort.ReadBufferSize = 256;
            this.sPort.WriteBufferSize = 256;
            this.sPort.WriteTimeout = -1;
            this.sPort.DtrEnable = false;
            this.sPort.RtsEnable = false;
        }
        /// <summary>
        /// Any exception from Open is swallowed; callers learn of failure only from the returned
        /// IsOpen.
        /// </summary>
        public bool COM_OpenInterface()
        {
            try
            {
                if (!this.sPort.IsOpen)
                {
                    this.sPort.Open();
                    LOG_AddText("Open Port: " + this.sPort.PortName + 
                        " ADR " + this.COM_RS485_ADR.ToString());
                }
            }
            catch {}
            return this.sPort.IsOpen;
        }
        /// <summary>
        /// Returns IsOpen, so false means the port is closed.
        /// </summary>
        public bool COM_CloseInterface()
        {
            if (this.sPort.IsOpen)
            {
                this.sPort.Close();
                LOG_AddText("Close Port");
            }
            return this.sPort.IsOpen;
        }

        private String COM_GetRS485_AdrStr()
        {
            // Address 0 means no address, so ASCII commands go without a prefix.
            if (this.COM_RS485_ADR < 1)
            {
                return "";
            }
            return this.COM_RS485_ADR.ToString();
        }
        /// <summary>
        /// Maps the 16-bit NAK code that the receive handler builds from reply bytes 2 and 3 to a
        /// text; timer1_Tick also tests 0xFF23 directly to decide on a retry.
        /// </summary>
        private String COM_GetC3NakErrorStr(int errno)
        {
            if (errno == 0xFF01) { return ("invalid object index"); }
            if (errno == 0xFF02) { return ("invalid object subindex"); }
            if (errno == 0xFF03) { return ("object couldn't be write"); }
            if (errno == 0xFF04) { return ("object couldn't be read"); }
            if (errno == 0xFF05) { return ("object flash data invalid"); }
            if (errno == 0xFF06) { return ("no process data object: couldn't be mapped"); }
            if (errno == 0xFF07) { return ("data invalid"); }
            if (errno == 0xFF10) { return ("syntax error"); }
            if (errno == 0xFF11) { return ("invalid value"); }
            if (errno == 0xFF12) { return ("CRC error"); }
            if (errno == 0xFF13) { return ("timeout error"); }
            if (errno == 0xFF14) { return ("overflow error"); }
            if (errno == 0xFF15) { return ("parity error"); }
            if (errno == 0xFF16) { return ("frame error"); }
            if (errno == 0xFF20) { return ("erase flash sector failed"); }
            if (errno == 0xFF21) { return ("program flash sector failed"); }
            if (errno == 0xFF22) { return ("CRC error flash sector"); }
            if (errno == 0xFF23) { return ("down/upload activated"); }
            if (errno == 0xFF24) { return ("down/upload not activated"); }
            if (errno == 0xFF30) { return ("eeprom delay count error"); }
            if (errno == 0xFF32) { return ("eeprom ack error"); }
            if (errno == 0xFF40) { return ("to less memory for osci or iec61131 reserved"); }
            if (errno == 0xFF4a) { return ("no access to FBI modul"); }
            if (errno == 0xFF50) { return ("HEDA sysnc error"); }
            return "unidentified error number";
        }
        private void COM_DataReceivedFromDevice(object sender, SerialDataReceivedEventArgs e)
        {
            // count is read once and used for the read below, so bytes that arrive meanwhile are
            // left for the next call.
            int count = sPort.BytesToRead;

            if (this.comMode == COM_MODE.C3_WAIT_RESPONSE)
            {
                this.COM_InputbufferPtr += this.sPort.Read(this.COM_Inputbuffer, this.COM_InputbufferPtr, count);
                // Nothing is judged before 6 bytes; after that the ACK/NAK evaluation below is
                // repeated on every later chunk, so the last evaluation counts.
                if (this.COM_InputbufferPtr >= 6)
                {
                    // Byte 1 is taken as the reply's length field; the reply counts as complete at
                    // frameptr + 5 bytes.
                    int frameptr = this.COM_Inputbuffer[1];
                    // RS485: [+4] j.  GATEWAY: [+6] e.g. ack .. _RSP .. len .. obj msb .. obj lsb .. si .. crc .. crc
                    //        0----     1        2      3       4       5       6     7       8     9      10     11
                    if (this.COM_Inputbuffer[0] == cACK)
                    {
                        this.comLastC3Error = 0;
                    }
                    else if (this.COM_Inputbuffer[0] == cNAK)
                    {
                        // The NAK code is read high byte first: bytes 2 and 3 of 0xFF, 0x12 give
                        // 0xFF12, "CRC error".
                        this.comLastC3Error = this.COM_Inputbuffer[2] * 256 + this.COM_Inputbuffer[3];
                        this.comLastC3ErrorStr = "-> NAK: " + this.comLastC3Error.ToString("X4") +
                            " " + COM_GetC3NakErrorStr(this.comLastC3Error) +
                             " [" + this.comLastCommand + "]";
                    }
                    else
                    {
                        this.comLastC3Error = 0x00010000;
                        this.comLastC3ErrorStr = "-> FRAME ERROR [" + this.comLastCommand + "]";
                    }

                    // With byte 1 = 3 the event is set once 8 or more bytes are stored; earlier
                    // chunks only update the error fields.
                    if (this.COM_InputbufferPtr >= (frameptr + 5))
                    {
                        COM_WarteAufAntwort.Set();
                    }
                }
            }

            if (this.comMode == COM_MODE.C3_RD_OBJ_ASCII)
            {
                // i marks where this chunk starts, both for the text conversion and for the test
                // whether an earlier chunk already held the CR.
                int i = this.COM_InputbufferPtr;
                this.COM_InputbufferPtr += this.sPort.Read(this.COM_Inputbuffer, this.COM_InputbufferPtr, count);
                this.comCurrentAnswer +=
                    CONV_BUFFER_TO_STR(this.COM_Inputbuffer, i, count);
                // The answer completes with the first CR of the reply; bytes after it, such as a
                // later LF, do not signal again.
                if (BufferContains_CR(this.COM_Inputbuffer, this.COM_InputbufferPtr) &&
                    !BufferContains_CR(this.COM_Inputbuffer, i))
                {
                    this.comLastAnswer = this.comCurrentAnswer;
                    COM_WarteAufAntwort.Set();
                }
            }
        }

        public String COM_RD_OBJ(int index, int subindex, out int result)
        {
            String answer = "";
            result = -1;
            // Address 5 with object 1.2 gives "5o1.2"; address 0 gives "o1.2". The command is kept
            // for error texts.
            this.comLastCommand = COM_GetRS485_AdrStr() +
                "o" + index.ToString() + "." + subindex.ToString();
            this.comCurrentAnswer = "";
            
            // Reset comes before the write so a fast reply cannot be parsed in the wrong mode or
            // have its signal cleared.
            COM_ResetAnswerVars(COM_MODE.C3_RD_OBJ_ASCII);
            this.sPort.Write(this.comLastCommand + '\r');
            // The wait uses comTimeout, which a previous binary send may have changed from 2000
            // ms.
            if (!COM_WarteAufAntwort.WaitOne(this.comTimeout, false))
            {
                // result is -2 on timeout and 0 on success; the -1 it starts with is never
                // returned.
                result = -2;
                answer = "TIMEOUT: " + this.comLastCommand;
                LOG_AddText(answer);
                return answer;
            }

            result = 0;
            answer = this.comLastAnswer;
            // With an RS485 address set every "*" is removed from the answer.
            if (this.COM_RS485_ADR > 0)
            {
                answer = answer.Replace("*", "");
            }
            return answer;
        }

        // max packet length supported by the protocol is 255 + potential offset 9 = 264-bytes
        // -> reduced to supported size of 260-bytes
        private Byte[] COM_BuildSendFrame(out int poslen)
        {
            Byte[] frame = new Byte[260];
            for (int i = 0; i < frame.Length; i++)
            {
                frame[i] = 0x00;
            }

            // poslen is where the payload starts: 2 when a second prefix byte holds the address,
            // otherwise 1.
            poslen = 2;
            if (this.COM_USE_GATEWAY == true)
            {
                // Gateway mode takes precedence and writes the address byte even when it is 0.
                frame[0] = 0xC7;
                frame[1] = this.COM_RS485_ADR;
            }
            else
            {
                if (this.COM_RS485_ADR > 0)
                {
                    frame[0] = 0xC5;
                    frame[1] = this.COM_RS485_ADR;
                }
                else
                {
                    poslen = 1;
                    frame[0] = 0xC4;
                }
            }
            return frame;
        }

        // max packet length supported by the protocol is 255 + potential offset 9 = 264-bytes
        // -> reduced to supported size of 260-bytes
        private Byte[] COM_BuildSendFrameDL(out int poslen)
        {
            Byte[] frame = new Byte[260];
            for (int i = 0; i < frame.Length; i++)
            {
                frame[i] = 0x00;
            }

            // Same layout and poslen rule as COM_BuildSendFrame, only the lead bytes differ; the
            // ECAT frames use this prefix.
            poslen = 2;
            if (this.COM_USE_GATEWAY == true)
            {
                frame[0] = 0xD7;
                frame[1] = this.COM_RS485_ADR;
            }
            else
            {
                if (this.COM_RS485_ADR > 0)
                {
                    frame[0] = 0xD5;
                    frame[1] = this.COM_RS485_ADR;
                }
                else
                {
                    poslen = 1;
                    frame[0] = 0xD4;
                }
            }
            return frame;
        }
        private void COM_TimeoutError()
        {
            // 0x00010001 is the timeout value of comLastC3Error; the text is logged as an error at
            // once.
            this.comLastC3ErrorStr = "TIMEOUT: " + this.comLastCommand;
            this.comLastC3Error = 0x00010001;
            LOG_AddErrorText(this.comLastC3ErrorStr);
        }
        private bool COM_SendFrame(string lastcmd, byte[] sframe, int lenframe, int timeoutvalue)
        {
            // Reset before the write, for the same reason as in COM_RD_OBJ; the timeout set here
            // stays in comTimeout for later sends.
            COM_ResetAnswerVars(COM_MODE.C3_WAIT_RESPONSE);
            this.comLastCommand = lastcmd;
            this.comTimeout = timeoutvalue;
            this.sPort.Write(sframe, 0, lenframe);

            if (!COM_WarteAufAntwort.WaitOne(this.comTimeout, false))
            {
                COM_TimeoutError();
                return false;
            }
            // A NAK or frame error still returns true after logging the sent frame in hex; callers
            // decide success from comLastC3Error.
            if (comLastC3Error != 0)
            {
                LOG_AddText("SendFrame: " + CONV_BUFFER_TO_HEXSTR(sframe, 0, lenframe));
            }
            return true;
        }
        private bool COM_SendFlashDownloadStartCommand()
        {
            int poslen;
            Byte[] sframe = COM_BuildSendFrame(out poslen);
            // Seven payload bytes plus two CRC bytes: 10 bytes in direct mode, 11 with an address
            // byte.
            int lenframe = poslen + 9;

            sframe[poslen + 0] = 0x05;  // firmware download
            sframe[poslen + 1] = 0x00;
            sframe[poslen + 2] = 0x0A;  // len
            sframe[poslen + 3] = 0x02;  // obj .. write
            sframe[poslen + 4] = 0x11;  // .. 0F11
            sframe[poslen + 5] = 0x64;  // .. 0F64
            sframe[poslen + 6] = 0x01;  // ex1
            // The CRC covers the whole frame, prefix included, up to just before the two CRC bytes
            // at poslen + 7 and poslen + 8.
            uint u32_crc = CRC_CalcCRC16(sframe, lenframe - 2);
            sframe[poslen + 7] = (byte)(u32_crc >> 8);          // crc(msb)
            sframe[poslen + 8] = (byte)(u32_crc & 0x00FF);      // crc(lsb)

            if (!COM_SendFrame("SendFlashDownloadStartCmd", sframe, lenframe, iComDefaultTimeout))
            {
                COM_TimeoutError();
                return false;
            }
            // True only when the device answered with ACK.
            return (this.comLastC3Error == 0);
        }
        private bool COM_ECAT_InitFileDownloadCommand()
        {
            int poslen;
            Byte[] sframe = COM_BuildSendFrameDL(out poslen);
            sframe[poslen + 0] = 0x00;  // esc download force
            sframe[poslen + 1] = 0x00;
            sframe[poslen + 2] = 0x0A;  // len
            sframe[poslen + 3] = 0x00;  // osa .. od read
            sframe[poslen + 4] = 0x01;  // .. 0C01 GUI ESC DF 
            sframe[poslen + 5] = 0x00;  // CMD: 0031 (InitFileDownload)
            sframe[poslen + 6] = 0x00;  // OSA: 0000
            sframe[poslen + 7] = 0x01;  // ID: 0001
            sframe[poslen + 8] = 0x64;  // .. 0F64 (NLEN: 27 + Len Filename + addr 4 + NCS1 + NC2 + NCMD)
            sframe[poslen + 9] = 0x80;  // NCMD mbxgt EoE
            sframe[poslen + 11] = 0x00;  // NC1
            sframe[poslen + 12] = 0xFE;  // NC2 broadcast  0xFE = dis, 0xFF = en
            // 9 DWD EQ (total size 32-bytes, 20-bytes filename max)
            BUFFER_Fill(sframe, poslen + 13, 32);   // DWD EQ (const 32)
            // A DWD SZ (size original file for flash)
            BUFFER_Fill(sframe, poslen + 17, (uint)(FW_FileSize));    // DWD SZ 
            // B DWD CS1 (crc calculation with reflected output in 2 steps is omited)
            BUFFER_Fill(sframe, poslen + 21, (0x0000));   // DWD CS1 (UNUSED)
            // 6 DWD CS2 C DWD CS3 (omited in test software, will be generated in C3Mgr)
            BUFFER_Fill(sframe, poslen + 25, (0x0000));   // DWD CS2
            // The creation time of the firmware file fills the six date bytes below.
            DateTime created = System.IO.File.GetCreationTime(FW_FilePath);
            sframe[poslen + 29] = (byte)(created.Hour);         // DR SH
            sframe[poslen + 30] = (byte)(created.Minute);       // DR SMIN
            sframe[poslen + 31] = (byte)(created.Second);       // DR DSEC
            sframe[poslen + 32] = (byte)(created.Day);          // DR DAY
            sframe[poslen + 33] = (byte)(created.Month);        // DR MONTH
            // The year is stored as an offset from 2000 in one byte, e.g. 2023 gives 23.
            sframe[poslen + 34] = (byte)((created.Year - 2000));// DR YEAR-2000
            // D DWD RSV
            BUFFER_Fill(sframe, poslen + 35, (0x00));           // D RSV
            // E DWD FN  .. 0F27
            // max file name len is 20 (27-entire field bytes .. 27 - 7 = 20)
            string filename = System.IO.Path.GetFileName(FW_FilePath);
            // Counts the name's characters while copying them, since the frame length depends on
            // it.
            int filenamelen = 0;
            foreach (char _c in filename)
            {
                // Each char is cast to a byte, keeping its low 8 bits. The name must fit the
                // 260-byte frame, at most 260 - poslen - 42 characters, or the index goes out of
                // range.
                sframe[poslen + 39 + filenamelen] = (byte)(_c);
                filenamelen++;
            }
            // The byte at poslen + 39 + name length stays zero before the CRC. Direct mode with
            // "FW.BIN" (6 chars) gives lenframe 49, NLEN 33, user length 42 and frame length 44.
            int lenframe = poslen + 42 + filenamelen; // ensure: 42 = 35 + 7
            sframe[poslen + 10] = (byte)(27 + filenamelen); // NLEN: 27 + Len Filename + addr 4 + NCS1 + NC2 + NCMD
            // Both length fields overwrite placeholders written above and must be set before the
            // CRC is computed, because the CRC covers them.
            sframe[poslen + 3] = (byte)(lenframe - poslen - 6);     // user length
            sframe[poslen + 0] = (byte)(lenframe - poslen - 4);     // frame length

            uint u32_crc = CRC_CalcCRC16(sframe, lenframe - 2);
            sframe[lenframe - 2] = (byte)(u32_crc >> 8);          // crc(msb)
            sframe[lenframe - 1] = (byte)(u32_crc & 0x00FF);      // crc(lsb)

            if (!COM_SendFrame("ECAT InitFileDownloadCommand", sframe, lenframe, iComDefaultTimeout))
            {
                COM_TimeoutError();
                return false;
            }
            return (this.comLastC3Error == 0);
        }
        private bool COM_ECAT_CheckFileDownloadCommand()
        {
            int poslen;
            Byte[] sframe = COM_BuildSendFrameDL(out poslen);
            sframe[poslen + 0] = 0x00;  // esc download force
            sframe[poslen + 1] = 0x00;
            sframe[poslen + 2] = 0x0A;  // len
            sframe[poslen + 3] = 0x00;  // osa .. od read
            sframe[poslen + 4] = 0x01;  // .. 0C01 GUI ESC DF Or. Seq.
            sframe[poslen + 5] = 0x01;  // 0x0031 CheckFileDownload
            sframe[poslen + 6] = 0x00;
            sframe[poslen + 7] = 0x01;
            sframe[poslen + 8] = 0x09;  // .. 0F64 (NLEN: 9)
            sframe[poslen + 9] = 0x80;  // NCMD mbxgt EoE
            sframe[poslen + 10] = 0x08; // len
            sframe[poslen + 11] = 0x00; // NC1
            sframe[poslen + 12] = 0xFE; // NC2 broadcast  0xFE = dis, 0xFF = en
            sframe[poslen + 13] = 0x01; // val #1
            sframe[poslen + 14] = 0x00; // val #2
            sframe[poslen + 15] = 0x00; // val #3
            sframe[poslen + 16] = 0x00; // val #4
            sframe[poslen + 17] = 0x00; // val #5
            sframe[poslen + 18] = 0x00; // val #6
            sframe[poslen + 19] = 0x00; // val #7
            sframe[poslen + 20] = 0x00; // val #8

            // Twenty payload bytes plus two CRC bytes, so the CRC lands at poslen + 21; user
            // length is 17 and frame length 19 whatever the prefix.
            int lenframe = poslen + 23;
            sframe[poslen + 3] = (byte)(lenframe - poslen - 6);     // user length
            sframe[poslen + 0] = (byte)(lenframe - poslen - 4);     // frame length

            uint u32_crc = CRC_CalcCRC16(sframe, lenframe - 2);
            sframe[lenframe - 2] = (byte)(u32_crc >> 8);          // crc(msb)
            sframe[lenframe - 1] = (byte)(u32_crc & 0x00FF);      // crc(lsb)

            if (!COM_SendFrame("ECAT CheckFileDownloadCommand", sframe, lenframe, iComDefaultTimeout))
            {
                COM_TimeoutError();
                return false;
            }
            return (this.comLastC3Error == 0);
        }
        private bool COM_ECAT_FileBlockDownloadCommand(byte[] block, byte blocklen, bool lastblock, int ncounter, int offset)
        {
            int poslen;
            Byte[] sframe = COM_BuildSendFrameDL(out poslen);
            sframe[poslen + 0] = 0x00;
            sframe[poslen + 1] = 0x00;
            sframe[poslen + 2] = 0x0A; // len
            sframe[poslen + 3] = 0x00;
            sframe[poslen + 4] = 0x01;
            sframe[poslen + 5] = 0x01;
            sframe[poslen + 6] = 0x00;
            sframe[poslen + 7] = 0x01;
            // Byte poslen + 8 tells the device whether this is the final block.
            if (lastblock)
            {
                sframe[poslen + 8] = 0x06; // .. 0F64 (last block)
            }
            else
            {
                sframe[poslen + 8] = 0x03; // .. 0F64
            }
            sframe[poslen + 9] = 0x00;
            // NLEN counts the data plus the 4-byte offset: a 200-byte block gives 204.
            sframe[poslen + 10] = (byte)(blocklen + 4); // NLEN: blocklen + addr 4
            sframe[poslen + 11] = 0x00;
            sframe[poslen + 12] = 0xFE;
            // The file offset of this block, little-endian, so the device can place the data.
            BUFFER_Fill(sframe, poslen + 13, (uint)(offset));
            int i = 0;
            while (i < blocklen)
            {
                sframe[poslen + 17 + i] = block[i];
                i++;
            }
            // A 200-byte block with poslen 2 gives lenframe 221, user length 213 and frame length
            // 215; the & 0xFF keeps each length to one byte.
            int lenframe = poslen + 17 + blocklen + 2;
            sframe[poslen + 3] = (byte)(((lenframe - poslen - 6) & 0xFF)); // user length
            sframe[poslen + 0] = (byte)(((lenframe - poslen - 4) & 0xFF)); // frame length

            uint u32_crc = CRC_CalcCRC16(sframe, lenframe - 2);
            sframe[lenframe - 2] = (byte)(u32_crc >> 8);          // crc(msb)
            sframe[lenframe - 1] = (byte)(u32_crc & 0x00FF);      // crc(lsb)

            // Blocks get 3000 ms instead of the 2000 ms default.
            if (!COM_SendFrame("ECAT FileBlockDownloadCommand " + ncounter.ToString(), sframe, lenframe, 3000))
            {
                COM_TimeoutError();
                return false;
            }
            return (this.comLastC3Error == 0);
        }
        private bool COM_SendFlashDownloadEndCommand()
        {
            int poslen;
            Byte[] sframe = COM_BuildSendFrame(out poslen);
            // Same 9-byte payload layout as the start command, with a different object byte and no
            // extra value.
            int lenframe = poslen + 9;

            sframe[poslen + 0] = 0x05;  // firmware download
            sframe[poslen + 1] = 0x00;
            sframe[poslen + 2] = 0x0A;  // len
            sframe[poslen + 3] = 0x02;  // obj .. write
            sframe[poslen + 4] = 0x12;  // .. 0F12
            sframe[poslen + 5] = 0x00;
            sframe[poslen + 6] = 0x00;
            uint u32_crc = CRC_CalcCRC16(sframe, lenframe - 2);
            sframe[poslen + 7] = (byte)(u32_crc >> 8);          // crc(msb)
            sframe[poslen + 8] = (byte)(u32_crc & 0x00FF);      // crc(lsb)

            // Sends without COM_SendFrame, with its own 1000 ms wait, and leaves comTimeout at
            // 1000 for any later COM_RD_OBJ.
            COM_ResetAnswerVars(COM_MODE.C3_WAIT_RESPONSE);
            this.comLastCommand = "SendFlashDownloadEndCmd";
            this.comTimeout = 1000;
            this.sPort.Write(sframe, 0, lenframe);
            
            if (!COM_WarteAufAntwort.WaitOne(this.comTimeout, false))
            {
                COM_TimeoutError();
                return false;
            }
            // A NAK returns false with the code in comLastC3Error; timer1_Tick repeats this
            // command while that code is 0xFF23.
            return (comLastC3Error == 0);
        }

        private void GUI_SetStatusText(string statustext)
        {
            // Status texts set through this method also go into the log list.
            LOG_AddText(statustext);
            tsStatus1.Text = statustext;
            statusStrip1.Update();
        }
        /// <summary>
        /// Unlike GUI_SetYellowStatusText this does not log, so per-block and per-poll texts do not
        /// add a log line each.
        /// </summary>
        private void GUI_SetYellowStatusText2(string statustext)
        {
            tsStatus1.BackColor = Color.Yellow;
            tsStatus1.Text = statustext;
            statusStrip1.Update();
        }
        private void GUI_SetYellowStatusText(string statustext)
        {
            tsStatus1.BackColor = Color.Yellow;
            GUI_SetStatusText(statustext);
        }
        private void GUI_SetGreenStatusText(string statustext)
        {
            tsStatus1.BackColor = Color.LightGreen;
            GUI_SetStatusText(statustext);
        }
        private void GUI_SetRedStatusText(string statustext)
        {
            tsStatus1.BackColor = Color.Red;
            GUI_SetStatusText(statustext);
        }
        public void LOG_AddText(int exitcode, string newtext)
        {
            // Sets the process exit code before logging the text.
            Environment.ExitCode = exitcode;
            this.LOG_AddText(newtext);
        }
        public void LOG_AddText(string newtext)
        {
            this.listBox.Items.Add(newtext);
            // Refresh repaints at once, since the UI thread is busy in the download loop and
            // cannot process paint messages.
            this.Refresh();
        }
        public void LOG_AddErrorText(string newtext)
        {
            this.LOG_AddText("ERROR: " + newtext);
        }
        public void LOG_AddErrorTextTryAgain()
        {
            this.LOG_AddText("");
            this.LOG_AddText("Please Power off/on device and try again");
            this.LOG_AddText("");
            this.LOG_AddErrorText(comLastC3ErrorStr);
        }
        public void LOG_SaveLog()
        {
            // A path shorter than 2 characters, including the default empty string, disables the
            // log file.
            if (this.LogFilepath.Length < 2)
            {
                return;
            }

            // Deletes any old file first, then writes one line per log-list entry; only entries
            // present now are saved.
            File.Delete(this.LogFilepath);
            System.IO.StreamWriter file = new System.IO.StreamWriter(this.LogFilepath);
            foreach (String str in listBox.Items)
            {
                file.WriteLine(str);
            }
            file.Close();
        }


        private bool ACTION_DoDownload()
        {
            // Disables the other process's window before any command is sent; mainForm_FormClosing
            // re-enables it.
            C3MGR2_EnableWindow(false);

            // target startup exactly at begin
            startt = DateTime.Now;

            // show and log file name and size
            LOG_AddText("FirmwareFilepath=" + FW_FilePath);
            // The file stays open until the block loop has finished or a command fails.
            FW_FileStream = File.Open(FW_FilePath, FileMode.Open);
            // The length is cast to int and sets the progress range and loop end; the init frame
            // sends it as a 32-bit size.
            FW_FileSize = (int)(FW_FileStream.Length);
            LOG_AddText("FileSize=" + FW_FileSize.ToString() + "bytes");

            // Try: 'Firmware Flash Download' command
            GUI_SetYellowStatusText("# INIT 1  Ethercat firmware flash download");
            // The start, init and check commands must succeed in this order before any block is
            // sent; each failure closes the file and returns false.
            if (!COM_SendFlashDownloadStartCommand())
            {
                LOG_AddErrorTextTryAgain();
                FW_FileStream.Close();
                return false;
            }
            GUI_SetYellowStatusText("# INIT 2  File download command");
            if (!COM_ECAT_InitFileDownloadCommand())
            {
                LOG_AddErrorTextTryAgain();
                FW_FileStream.Close();
                return false;
            }
            GUI_SetYellowStatusText("# INIT 3  Check file download command");
            if (!COM_ECAT_CheckFileDownloadCommand())
            {
                LOG_AddErrorTextTryAgain();
                FW_FileStream.Close();
                return false;
            }
            int offs = 0;
            tsProgress.Minimum = 0;
            tsProgress.Maximum = FW_FileSize;
            tsProgress.Visible = true;

            int lenremain;
            byte buflen;
            // Blocks are at most 200 bytes, which keeps the block frame below the 260-byte frame
            // size.
            byte[] buffer = new byte[201];
            bool lastblock = false;
            int ncounter = 0;
            GUI_SetYellowStatusText("# download to device ..");
            // An empty file sends no block and goes on to the end command.
            while (offs < FW_FileSize)
            { 
                lenremain = FW_FileSize - offs;
                // A 450-byte file gives blocks of 200, 200 and 50 at offsets 0, 200 and 400, and
                // only the 50-byte block is marked last.
                if (lenremain >= 200)
                {
                    buflen = 200;
                    // When exactly 200 bytes remain, this full block is the last one; a 400-byte
                    // file marks its second block last.
                    lastblock = (lenremain <= 200);
                }
                else
                {
                    buflen = (byte)(lenremain);
                    lastblock = true;
                }
                // Reads the next buflen bytes from the current stream position, which matches offs
                // because blocks are read in order.
                FW_FileStream.Read(buffer, 0, buflen);

                GUI_SetYellowStatusText2("# download block " + ncounter.ToString() + " to device ..");
                if (!COM_ECAT_FileBlockDownloadCommand(buffer, buflen, lastblock, ncounter, offs))
                {
                    LOG_AddErrorText(comLastC3ErrorStr);
                    FW_FileStream.Close();
                    return false;
                }
                // offs moves only after the device accepted the block, so the progress bar shows
                // acknowledged bytes.
                offs += buflen;
                tsProgress.Value = offs;
                this.Update();
                ncounter++;
            }
            GUI_SetYellowStatusText("# download finished");
            FW_FileStream.Close();
            tsProgress.Value = 0;
            tsProgress.Minimum = 0;
            // Re-used for step 2: each end-command attempt adds one step, up to 60.
            tsProgress.Maximum = 60; // max flash prog time estimation: 120000ms/2000ms = 60

            return true;
        }
        private bool ACTION_DoWaitingTillEndOfFlashProgramming()
        {
            GUI_SetYellowStatusText2("# Flash programming ..");
            // The value stops at Maximum so further retries do not raise an out-of-range
            // exception.
            if (tsProgress.Maximum > tsProgress.Value)
            {
                tsProgress.Value += 1;
            }
            return COM_SendFlashDownloadEndCommand();
        }
        private void C3MGR2_EnableWindow(bool enable)
        {
            // unlock master software
            try
            {
                // Any exception, such as a null process or a process without a window, is
                // swallowed.
                EnableWindow(C3Mgr2Process.MainWindowHandle, enable);
            }
            catch { }
        }


        private void mainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closes the port and gives the other process its window back on every close, whether
            // the download succeeded or failed.
            COM_CloseInterface();
            C3MGR2_EnableWindow(true);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Stopping first makes each step run once; a step that should continue starts the
            // timer again with the next tag.
            timer1.Stop();

            if ((int)(timer1.Tag) == 1)
            {
                // The whole download runs inside this tick and blocks the UI thread until it
                // returns.
                if (ACTION_DoDownload())
                {
                    TIMER_Start(2, 500);
                }
                else
                {
                    GUI_SetRedStatusText("ERROR: download failed");
                    Environment.ExitCode = 1;
                    LOG_SaveLog();
                    LOG_AddText("");
                    LOG_AddText("Closing..");
                    // Tag 100 closes the form after 2000 ms, so the final messages stay visible
                    // that long.
                    TIMER_Start(100, 2000);
                }
                return;
            }
            
            if ((int)(timer1.Tag) == 2)
            {
                if (ACTION_DoWaitingTillEndOfFlashProgramming())
                {
                    stopt = DateTime.Now;
                    tsProgress.Visible = false;
                    GUI_SetGreenStatusText("Download succesfully finished: " + 
                        (stopt - startt).ToString());
                    Environment.ExitCode = 0;
                }
                else
                {
                    // NAK 0xFF23 means the device is still busy, so the end command is retried
                    // every 500 ms; any other failure, including a timeout, ends with exit code 2.
                    if (this.comLastC3Error == 0xFF23) // down/upload activated
                    {
                        TIMER_Start(2, 500);
                        return;
                    }
                    GUI_SetRedStatusText("ERROR: programming failed");
                    Environment.ExitCode = 2;
                }
                // The log is saved before "Closing.." is added, so the file ends with the result
                // line.
                LOG_SaveLog();
                LOG_AddText("");
                LOG_AddText("Closing..");
                TIMER_Start(100, 2000);
                return;
            }

            if ((int)(timer1.Tag) == 100)
            {
                // Closing raises FormClosing, which closes the port and re-enables the other
                // window.
                Close();
            }
        }
    }
}
