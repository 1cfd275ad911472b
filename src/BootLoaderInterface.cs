/*
 * Talks to a network bootloader over UDP using framed request and reply packets. Each public
 * command builds a payload whose first byte is a command code. sendRecv frames it with sendPacket,
 * waits for a reply through recvPacket and retries up to ten times, and the caller checks that the
 * reply's first byte echoes the code. Frames start with SOH and end with EOT, escape control bytes
 * with DLE, and carry a 16-bit CRC of the payload just before EOT. Connect points the shared
 * socket at the chosen address, so later commands go to that board.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PCFirmwareLoader
{
    /// <summary>
    /// Board details parsed from the reply to Connect. The reply's byte order, given at Connect,
    /// differs from the order of these properties.
    /// </summary>
    struct BootInfo
    {
        public byte LoaderVersionMajor { get; set; }
        public byte LoaderVersionMinor { get; set; }
        public byte BoardVersionMajor { get; set; }
        public byte BoardVersionMinor { get; set; }
        public byte BoardProgId { get; set; }
        public byte BoardHardId { get; set; }
        public byte BoardFirmId { get; set; }
    }
    class BootLoaderInterface
    {
        const Byte SOH = 0x01;      //start of block indicator
        const Byte EOT = 0x04;      //end of block indicator
        const Byte DLE = 0x10;      //data stuffing indicator
        internal const UInt16 PORT = 6234;   //socket to work on
        internal const string IP = "10.7.7.7";

        UdpClient client;
        /// <summary>
        /// Set only when a SocketException is caught inside sendRecv; later successful calls do not
        /// clear it.
        /// </summary>
        public int LastError { get; set; }
        public string LastErrorString { get; set; }
        /// <summary>
        /// Receive timeout in milliseconds for each wait for a reply; the constructor sets 200.
        /// </summary>
        public int Timeout { get; set; }
        
        /// <summary>
        /// Records the address passed to Connect. The constructor connects to the IP constant, not
        /// to this field.
        /// </summary>
        string ip = IP;

        /// <summary>
        /// Opens the socket and connects it to the default address and port, so commands can be
        /// sent even before Connect is called.
        /// </summary>
        public BootLoaderInterface()
        {
            client = new UdpClient();
            client.Connect(IP, PORT);

            LastError = 0;
            Timeout = 200;
        }

        static UInt16[] crc_table =
        {
            0x0000, 0x1021, 0x2042, 0x3063, 0x4084, 0x50a5, 0x60c6, 0x70e7,
            0x8108, 0x9129, 0xa14a, 0xb16b, 0xc18c, 0xd1ad, 0xe1ce, 0xf1ef,
        };

        /// <summary>
        /// Computes a 16-bit CRC starting from zero and feeds each byte in as two 4-bit halves,
        /// high half first. Each step XORs the top four bits of the running CRC with the half-byte,
        /// uses that as an index into crc_table, and XORs the entry with the CRC shifted left by
        /// four. Only the first len bytes are used, and a len of zero returns 0.
        /// </summary>
        UInt16 CalculateCrc(Byte[] data, Int32 len)
        {
            int tbl_idx;
            UInt16 crc = 0;
            int ptr = 0;

            while (len > 0)
            {
                tbl_idx = ((crc >> 12) ^ (data[ptr] >> 4)) & 0x0F;
                crc = (UInt16)(crc_table[tbl_idx] ^ (crc << 4));

                tbl_idx = ((crc >> 12) ^ (data[ptr] >> 0)) & 0x0F;
                crc = (UInt16)(crc_table[tbl_idx] ^ (crc << 4));

                ptr++;

                len--;
            }

            return crc;
        }

        /// <summary>
        /// Builds a frame of SOH, then the payload with a DLE placed before any SOH, EOT or DLE
        /// byte, then the CRC of the unescaped payload low byte first, each byte escaped the same
        /// way, then EOT. The buffer allows every payload byte to double plus six framing and CRC
        /// bytes. Example: the payload {0x02, 0x10} becomes SOH, 0x02, DLE, 0x10, CRC low, CRC
        /// high, EOT.
        /// </summary>
        private async Task<int> sendPacket(Byte[] data)
        {
            int len = 0;

            byte[] packet = new byte[data.Length * 2 + 16];
            
            UInt16 crc = CalculateCrc(data, data.Length);

            packet[len] = SOH;
            len++;

            for (int i=0; i<data.Length; i++)
            {
                if (( data[i]==EOT ) ||
                    ( data[i]==SOH ) ||
                    ( data[i]==DLE ) )
                {
                    packet[len] = DLE;
                    len++;
                }

                packet[len] = data[i];
                len++;
            }

            byte b = (byte)(crc & 0xFF);
            if ((b==EOT)||(b==SOH)||(b==DLE))
            {
                packet[len] = DLE;
                len++;
            }
            packet[len] = b;
            len++;

            b = (byte)((crc>>8) & 0xFF);
            if ((b == EOT) || (b == SOH) || (b == DLE))
            {
                packet[len] = DLE;
                len++;
            }
            packet[len] = b;
            len++;

            packet[len] = EOT;
            len++;

            return await client.SendAsync(packet, len);
        }

        /// <summary>
        /// Runs a blocking Receive on the thread pool under the socket's receive timeout. If no
        /// datagram arrives in time, Receive throws SocketException, and sendRecv counts that as a
        /// failed try.
        /// </summary>
        private async Task<UdpReceiveResult> receiveAsyncWithTimeout()
        {
            client.Client.ReceiveTimeout = Timeout;

            return await Task.Run(() =>
            {
                System.Net.IPEndPoint ep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);

                return new UdpReceiveResult(client.Receive(ref ep), ep);
            });
        }

        /// <summary>
        /// Unescapes one datagram. A bare SOH restarts the output, DLE makes the next byte literal,
        /// a bare EOT stops parsing, and any other byte is copied. The last two bytes are read as
        /// the CRC, low byte first, checked against the CRC of the bytes before them, and then
        /// stripped. Returns null if fewer than two bytes remain or the CRC differs. The output
        /// buffer is as long as the datagram, which is enough because unescaping never adds bytes.
        /// </summary>
        private async Task<Byte[]> recvPacket()
        {
            UdpReceiveResult packet = await receiveAsyncWithTimeout();

            Byte[] msgOut = new Byte[packet.Buffer.Length];

            int len = 0;

            bool dle = false;

            bool end = false;

            foreach( byte b in packet.Buffer )
            {
                switch(b)
                {
                    case SOH:   //start of block indicator
                        if (dle==true)
                        {
                            msgOut[len] = b;
                            len++;
                            dle = false;
                        }
                        else
                        {
                            len = 0;
                        }
                        break;
                    case DLE:
                        if (dle == true)
                        {
                            msgOut[len] = b;
                            len++;
                            dle = false;
                        }
                        else
                        {
                            dle = true;
                        }
                        break;
                    case EOT:

                        if (dle == true)
                        {
                            msgOut[len] = b;
                            len++;
                            dle = false;
                        }
                        else
                        {
                            end = true;
                        }

                        break;
                    default:
                        msgOut[len] = b;
                        len++;
                        dle = false;
                        break;

                }

                if (end)
                    break;
            }

            if (len < 2)
                return null;

            UInt16 rxcrc = CalculateCrc(msgOut, len - 2);
            UInt16 pktcrc = (UInt16)((msgOut[len - 1] << 8) | msgOut[len - 2]);

            if (rxcrc != pktcrc)
                return null;

            Array.Resize(ref msgOut, len - 2);

            return msgOut;
        }

        /// <summary>
        /// Tries send-then-receive up to ten times. The finally block decrements tries on every
        /// path, including the continue after a null reply or an ObjectDisposedException, so the
        /// loop always ends. A SocketException, such as a receive timeout, is stored in LastError
        /// and LastErrorString before the next try. Other exceptions reach the caller. Returns null
        /// after ten failed tries.
        /// </summary>
        private async Task<Byte[]> sendRecv(byte[] data)
        {
            int tries = 10;

            Byte[] buf = null;

            while (tries>0)
            {
                try
                {
                    await sendPacket(data);

                    Byte[] retVal = await recvPacket();

                    if (retVal == null)
                        continue;

                    buf = retVal;

                    break;
                }
                catch (SocketException socketEx)
                {
                    LastError = socketEx.ErrorCode;
                    LastErrorString = socketEx.Message;
                }
                catch (ObjectDisposedException)
                {
                    continue;
                }
                
                finally
                {
                    tries--;
                }
            }

            return buf;
        }

        /// <summary>
        /// Sends command 0x01 to the given address. After the echoed code, the reply carries loader
        /// major and minor version, program id, hardware id, board major and minor version, and
        /// firmware id, so it needs at least eight bytes. Throws on no reply or a wrong echo.
        /// </summary>
        public async Task<BootInfo> Connect(string ip)
        {
            BootInfo info = new BootInfo();

            this.ip = ip;

            client.Connect(ip, PORT);

            Byte[] req = { 0x01 };

            byte[] rsp = await sendRecv(req);

            if (rsp == null)
                throw new Exception("No response from target ip address.");

            if (rsp[0] != 1)
                throw new Exception("Response type does not match sent message.");

            info.LoaderVersionMajor = rsp[1];
            info.LoaderVersionMinor = rsp[2];
            info.BoardProgId = rsp[3];
            info.BoardHardId = rsp[4];
            info.BoardVersionMajor = rsp[5];
            info.BoardVersionMinor = rsp[6];
            info.BoardFirmId = rsp[7];

            return info;
        }

        /// <summary>
        /// Sends command 0x02 and only checks that the reply echoes it.
        /// </summary>
        public async Task EraseFlash()
        {
            Byte[] req = { 0x02 };

            byte[] rsp = await sendRecv(req);

            if (rsp == null)
                throw new Exception("No response from target ip address.");

            if (rsp[0] != 2)
                throw new Exception("Response type does not match sent message.");

        }

        /// <summary>
        /// Sends command 0x09 once, with no reply awaited and no retry, so a lost packet goes
        /// unreported.
        /// </summary>
        public async Task SoftReset()
        {
            Byte[] req = { 0x09 };

            await sendPacket(req);
        }

        /// <summary>
        /// Sends command 0x03 followed by the raw bytes of one hex record.
        /// </summary>
        public async Task ProgramFlash(MicrochipHexRecord hex)
        {
            Byte[] req = new Byte[hex.record.Length + 1];
            req[0] = 0x03;
            Array.Copy(hex.record, 0, req, 1, hex.record.Length);

            Byte[] rsp = await sendRecv(req);

            if (rsp == null)
                throw new Exception("No response from target ip address.");

            if (rsp[0] != 3)
                throw new Exception("Response type does not match sent message.");
            
        }

        /// <summary>
        /// Asks the board for the CRC of len bytes from start and compares it with crc. The fields
        /// are little-endian here, so a start of 0x00001234 goes out as 0x34, 0x12, 0x00, 0x00. The
        /// board's CRC is read from reply bytes 1 and 2, low byte first. A mismatch returns false
        /// rather than throwing.
        /// </summary>
        public async Task<bool> ReadCRC(UInt16 crc, UInt32 start, UInt32 len)
        {
            Byte[] req =
            {
                4,
                (byte)(start >> 0),
                (byte)(start >> 8),
                (byte)(start >> 16),
                (byte)(start >> 24),
                (byte)(len >> 0),
                (byte)(len >> 8),
                (byte)(len >> 16),
                (byte)(len >> 24),
                (byte)(crc >> 0),
                (byte)(crc >> 8),
            };

            Byte[] rsp = await sendRecv(req);

            if (rsp == null)
                throw new Exception("No response from target ip address.");

            if (rsp[0] != 4)
                throw new Exception("Response type does not match sent message.");

            UInt16 crc2 = rsp[2];
            crc2 <<= 8;
            crc2 |= rsp[1];

            return crc == crc2;
        }

        /// <summary>
        /// Sends command 0x06 followed by the raw bytes of one flash page record.
        /// </summary>
        public async Task WriteFlashPage(FlashPageRecord page)
        {
            Byte[] req = new Byte[page.record.Length + 1];
            req[0] = 0x06;
            Array.Copy(page.record, 0, req, 1, page.record.Length);

            Byte[] rsp = await sendRecv(req);

            if (rsp == null)
                throw new Exception("No response from target ip address.");

            if (rsp[0] != 6)
                throw new Exception("Response type does not match sent message.");

        }

        /// <summary>
        /// Sends command 7 with a 17-byte payload: progId, pageCount in two bytes, remaining, then
        /// firmId, vmaj and vmin in four bytes each. Unlike ReadCRC, these fields are big-endian,
        /// so a pageCount of 0x0102 goes out as 0x01, 0x02.
        /// </summary>
        public async Task WriteFlashSettings(
            byte  progId, UInt16 pageCount, byte remaining, UInt32 firmId, UInt32 vmaj, UInt32 vmin)
        {
            Byte[] req =
            {
                7,
                progId,
                (byte)(pageCount>>8),
                (byte)pageCount,
                remaining,

                (byte)(firmId>>24),
                (byte)(firmId>>16),
                (byte)(firmId>>8),
                (byte)firmId,

                (byte)(vmaj>>24),
                (byte)(vmaj>>16),
                (byte)(vmaj>> 8),
                (byte)vmaj,
                (byte)(vmin>>24),
                (byte)(vmin>>16),
                (byte)(vmin>> 8),
                (byte)vmin
            };

            Byte[] rsp = await sendRecv(req);

            if (rsp == null)
                throw new Exception("No response from target ip address.");

            if (rsp[0] != 7)
                throw new Exception("Response type does not match sent message.");
        }

        /// <summary>
        /// Sends command 8 with the same first seventeen bytes as WriteFlashSettings. It then adds
        /// hwId, snum, ip, sub and port as four big-endian bytes each, 37 bytes in all.
        /// </summary>
        public async Task WriteFullFlashSettings(
            byte  progId, UInt16 pageCount, byte remaining, UInt32 firmId, UInt32 vmaj, UInt32 vmin,
            UInt32 hwId, UInt32 snum, UInt32 ip, UInt32 sub, UInt32 port)
        {
            Byte[] req =
            {
                8,
                progId,
                (byte)(pageCount>>8),
                (byte)pageCount,
                remaining,

                (byte)(firmId>>24),
                (byte)(firmId>>16),
                (byte)(firmId>>8),
                (byte)firmId,

                (byte)(vmaj>>24),
                (byte)(vmaj>>16),
                (byte)(vmaj>> 8),
                (byte)vmaj,
                (byte)(vmin>>24),
                (byte)(vmin>>16),
                (byte)(vmin>> 8),
                (byte)vmin,

                (byte)(hwId>>24),
                (byte)(hwId>>16),
                (byte)(hwId>> 8),
                (byte)hwId,

                (byte)(snum>>24),
                (byte)(snum>>16),
                (byte)(snum>> 8),
                (byte)snum,

                (byte)(ip>>24),
                (byte)(ip>>16),
                (byte)(ip>> 8),
                (byte)ip,

                (byte)(sub>>24),
                (byte)(sub>>16),
                (byte)(sub>> 8),
                (byte)sub,

                (byte)(port>>24),
                (byte)(port>>16),
                (byte)(port>> 8),
                (byte)port
            };

            Byte[] rsp = await sendRecv(req);

            if (rsp == null)
                throw new Exception("No response from target ip address.");

            if (rsp[0] != 8)
                throw new Exception("Response type does not match sent message.");
        }
    }
}
