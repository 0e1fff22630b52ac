/*
 * Drives networked devices over UDP. Its public methods build small command frames (CMD byte, two
 * bytes, LEN, then data) and pass them to a TEDSocket for the given IP. OnSocketReceive runs on
 * the socket's receive tasks and raises TEDListener events. A datagram on the broadcast port gets
 * a fixed reply and is reported as a connection. One on the data port is filtered for
 * acknowledgements, digital-input states, short frames and repeats before its payload is decoded
 * as UTF-8.
 */
using System;
using System.Collections.Generic;

namespace TEDDLL
{
    public class TED : TEDSocketListener
    {
        private static int MAX_ITEM_LIST_SIZE = 15;
        private static int MAX_PAGE_LIST_SIZE = 7 * 16;
        private static int MAX_ITEMS_PER_PAGE = 7;

        private TEDSocket socket;
        private TEDListener listener;
        private int dataPort;
        private int broadcastPort;
        /// <summary>
        /// Holds the last CTD byte seen from each sender IP; only isSameCommand reads or updates
        /// it.
        /// </summary>
        private Dictionary<string, int> COMMANDS = new Dictionary<string, int>();

        /// <summary>
        /// Byte offsets into every frame: the payload begins at DAT and is LEN bytes long, and byte
        /// 1 has no name here.
        /// </summary>
        private static int CMD = 0;         //| CMD     |
        private static int CTD = 2;         //| CMD TED |
        private static int LEN = 3;         //| LEN     |
        private static int DAT = 4;         //| DAT...  |

        public TED(TEDListener listener, int dataPort = 8, int broadcastPort = 55555)
        {
            this.dataPort = dataPort;
            this.listener = listener;
            this.broadcastPort = broadcastPort;
            socket = new TEDSocket(this, dataPort, broadcastPort);
        }

        public void Start()
        {
            socket.Start();
        }

        public void Stop()
        {
            socket.Stop();
        }

        public void Beep(string ip, int times = 0)
        {
            // Without a count the frame has LEN 0; with one, LEN is 1 and the count is the single
            // data byte, so counts above 255 wrap.
            byte[] command = times == 0 ? new byte[] { 0x02, 0x00, 0x00, 0x00 } : new byte[] { 0x05, 0x00, 0x00, 0x01, (byte) times };
            socket.Send(ip, command);
        }

        public void DisplayClear(string ip)
        {
            socket.Send(ip, new byte[] { 0x03, 0x00, 0x00, 0x00 });
        }

        /// <summary>
        /// LEN is the byte count of the UTF-8 payload; lengths above 255 wrap.
        /// </summary>
        public void DisplaySend(string ip, string data)
        {
            socket.Send(ip, TEDUtil.ToByteArray(new byte[] { 0x01, 0x00, 0x00, (byte) data.Length }, data));
        }

        public void Com1On(string ip)
        {
            socket.Send(ip, new byte[] { 0x08, 0x00, 0x00, 0x01, 0x01 });
        }

        public void Com1Off(string ip)
        {
            socket.Send(ip, new byte[] { 0x08, 0x00, 0x00, 0x01, 0x00 });
        }

        public void Com1Send(string ip, string data)
        {
            // ToByteArray replaces the LEN byte written here from the character count with the
            // UTF-8 byte count.
            socket.Send(ip, TEDUtil.ToByteArray(new byte[] { 0x06, 0x00, 0x00, (byte) data.Length }, data));
        }

        public void Com2On(string ip)
        {
            socket.Send(ip, new byte[] { 0x09, 0x00, 0x00, 0x01, 0x01 });
        }

        public void Com2Off(string ip)
        {
            socket.Send(ip, new byte[] { 0x09, 0x00, 0x00, 0x01, 0x00 });
        }

        public void Com2Send(string ip, string data)
        {
            socket.Send(ip, TEDUtil.ToByteArray(new byte[] { 0x07, 0x00, 0x00, (byte)data.Length }, data));
        }

        public void ListClear(string ip)
        {
            socket.Send(ip, new byte[] { 0x11, 0x00, 0x00, 0x00 });
        }

        public void ListAdd(string ip, string data)
        {
            // Truncation counts characters, not bytes, so 17 characters become the first 15, yet
            // non-ASCII text can still encode to more than 15 bytes.
            if (data.Length > MAX_ITEM_LIST_SIZE) data = data.Substring(0, MAX_ITEM_LIST_SIZE);
            socket.Send(ip, TEDUtil.ToByteArray(new byte[] { 0x12, 0x00, 0x00, (byte) data.Length }, data));
        }

        public void HeaderOn(string ip)
        {
            socket.Send(ip, new byte[] { 0x13, 0x00, 0x00, 0x01, 0x01 });
        }

        public void HeaderOff(string ip)
        {
            socket.Send(ip, new byte[] { 0x13, 0x00, 0x00, 0x01, 0x00 });
        }

        public void DigitalOn(string ip)
        {
            socket.Send(ip, new byte[] { 0x0E, 0x00, 0x00, 0x00 });
        }
        public void DigitalOff(string ip)
        {
            socket.Send(ip, new byte[] { 0x0F, 0x00, 0x00, 0x00 });
        }
        public void DigitalRead(string ip)
        {
            socket.Send(ip, new byte[] { 0x0D, 0x00, 0x00, 0x00 });
        }

        private bool isOnlyConfirmation(byte[] buffer)
        {
            return buffer[CMD] == 0x80 && buffer[LEN] == 0x0;
        }
        private bool isDigitalReadState(byte[] buffer)
        {
            return buffer[CMD] == 0x80 && buffer[LEN] != 0x0;
        }

        private void reportingDigitalState(string ip, byte[] buffer)
        {
            // A state frame with a nonzero LEN but no data byte is dropped, and only data values 0
            // and 1 are reported, as "0" or "1" with header 0.
            if (buffer.Length <= DAT) return;
            if (buffer[DAT] == 0) listener.OnTEDReceive(ip, "0", 0);
            if (buffer[DAT] == 1) listener.OnTEDReceive(ip, "1", 0);
        }

        private bool isSameCommand(string ip, byte[] buffer)
        {
            int command = 0;
            if(!COMMANDS.TryGetValue(ip, out command))
            {
                // The first frame from an IP only records its CTD byte and is passed on; for CTD
                // bytes 5, 5, 6 in a row, only the second is a repeat.
                COMMANDS.Add(ip, buffer[CTD]);
                return false;
            }
            else if (command == buffer[CTD]) return true;
            else
            {
                COMMANDS[ip] = buffer[CTD];
                return false;
            }
        }

        public void OnSocketReceive(string ip, int port, byte[] buffer)
        {
            if (listener == null) return;
            if (port == broadcastPort)
            {
                // The reply goes to the sender's IP but on the data port, as every Send does.
                socket.Send(ip, new byte[] { 0x20, 0x00, 0x00, 0x09, 0x43, 0x6f, 0x6e, 0x65, 0x63, 0x74, 0x61, 0x64, 0x6f });
                listener.OnTEDConnect(ip);
            }
            if (port == dataPort)
            {
                if (buffer == null || buffer.Length < DAT) return;
                // Because the checks run in this order, digital-state frames skip both the length
                // check and isSameCommand and leave COMMANDS unchanged.
                if (isOnlyConfirmation(buffer)) return;
                if (isDigitalReadState(buffer))
                {
                    reportingDigitalState(ip, buffer);
                    return;
                }
                // Guards the copy below: with LEN 5 a frame must be at least 9 bytes long, so an
                // 8-byte frame is dropped.
                if (buffer.Length < DAT + buffer[LEN]) return;
                if (isSameCommand(ip, buffer)) return;

                byte[] dataBytes = new byte[buffer[LEN]];
                Buffer.BlockCopy(buffer, DAT, dataBytes, 0, buffer[LEN]);
                listener.OnTEDReceive(ip, System.Text.Encoding.UTF8.GetString(dataBytes), 0);
            }
        }
    }
}
