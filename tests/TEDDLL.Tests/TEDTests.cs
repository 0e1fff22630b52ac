/*
 * These tests drive TED over loopback UDP, giving each test its own pair of ports. One test binds
 * the data port itself, playing the terminal, and reads what TED sends. The others post raw frames
 * with SendTo and read the listener calls that a Recorder queues. Every frame is a command byte, a
 * zero byte, a sequence byte (zero in commands) and a length byte, then the payload.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TEDDLL;
using Xunit;

namespace TEDDLL.Tests
{
    public class TEDTests
    {
        private const string IP = "127.0.0.1";

        private class Recorder : TEDListener
        {
            /// <summary>
            /// A blocking queue lets TED add calls from its own threads while the test waits in
            /// Next.
            /// </summary>
            public BlockingCollection<string> Calls = new BlockingCollection<string>();
            public void OnTEDConnect(string ip) { Calls.Add("connect " + ip); }
            public void OnTEDReceive(string ip, string data, int header) { Calls.Add("receive " + ip + " " + data); }

            /// <summary>
            /// Gives the oldest call, or null once ms pass, so a missing report fails an assertion
            /// instead of hanging.
            /// </summary>
            public string Next(int ms = 2000)
            {
                string call;
                return Calls.TryTake(out call, ms) ? call : null;
            }
        }

        /// <summary>
        /// Sends from a fresh client on loopback, so TED sees the sender as 127.0.0.1.
        /// </summary>
        private static void SendTo(int port, params byte[] frame)
        {
            using (UdpClient client = new UdpClient())
            {
                client.Send(frame, frame.Length, IP, port);
            }
        }

        [Fact]
        public void CommandsSendTheirFrames()
        {
            using (UdpClient terminal = new UdpClient(new IPEndPoint(IPAddress.Loopback, 47101)))
            {
                // Receive then throws a SocketException after two seconds instead of blocking the
                // test forever.
                terminal.Client.ReceiveTimeout = 2000;
                // There is no listener and no Start, so sending commands needs neither.
                TED ted = new TED(null, 47101, 47102);
                // Length bytes count UTF-8 bytes: "Olá" takes 4. The list entry of 18 characters
                // is cut to its first 15, which are 16 bytes, so its length byte is 0x10.
                var cases = new (Action, byte[])[]
                {
                    (() => ted.Beep(IP), new byte[] { 0x02, 0, 0, 0 }),
                    (() => ted.Beep(IP, 3), new byte[] { 0x05, 0, 0, 1, 3 }),
                    (() => ted.DisplayClear(IP), new byte[] { 0x03, 0, 0, 0 }),
                    (() => ted.DisplaySend(IP, "Olá"), new byte[] { 0x01, 0, 0, 4, 0x4F, 0x6C, 0xC3, 0xA1 }),
                    (() => ted.Com1On(IP), new byte[] { 0x08, 0, 0, 1, 1 }),
                    (() => ted.Com1Off(IP), new byte[] { 0x08, 0, 0, 1, 0 }),
                    (() => ted.Com1Send(IP, "ç"), new byte[] { 0x06, 0, 0, 2, 0xC3, 0xA7 }),
                    (() => ted.Com2On(IP), new byte[] { 0x09, 0, 0, 1, 1 }),
                    (() => ted.Com2Off(IP), new byte[] { 0x09, 0, 0, 1, 0 }),
                    (() => ted.Com2Send(IP, "ab"), new byte[] { 0x07, 0, 0, 2, 0x61, 0x62 }),
                    (() => ted.ListClear(IP), new byte[] { 0x11, 0, 0, 0 }),
                    (() => ted.ListAdd(IP, "é234567890abcdefgh"), Encoding.UTF8.GetBytes("\x12\0\0\x10é234567890abcde")),
                    (() => ted.HeaderOn(IP), new byte[] { 0x13, 0, 0, 1, 1 }),
                    (() => ted.HeaderOff(IP), new byte[] { 0x13, 0, 0, 1, 0 }),
                    (() => ted.DigitalOn(IP), new byte[] { 0x0E, 0, 0, 0 }),
                    (() => ted.DigitalOff(IP), new byte[] { 0x0F, 0, 0, 0 }),
                    (() => ted.DigitalRead(IP), new byte[] { 0x0D, 0, 0, 0 }),
                };
                // Each frame is read right after its command, so a mismatch names the command that
                // sent it.
                foreach (var (command, frame) in cases)
                {
                    command();
                    IPEndPoint from = null;
                    Assert.Equal(frame, terminal.Receive(ref from));
                }
            }
        }

        [Fact]
        public void ConnectIsReportedAndAnswered()
        {
            Recorder recorder = new Recorder();
            TED ted = new TED(recorder, 47111, 47112);
            ted.Start();
            // A single byte sent to the second port is enough to be reported as a connect.
            SendTo(47112, 0x01);
            // On one machine the fixed reply reaches TED's own data port and is reported as input.
            string[] calls = { recorder.Next(), recorder.Next() };
            // The two calls may come in either order, and sorting puts "connect" first.
            Array.Sort(calls);
            Assert.Equal(new[] { "connect " + IP, "receive " + IP + " Conectado" }, calls);
            ted.Stop();
        }

        [Fact]
        public void DataFramesAreFilteredAndDecoded()
        {
            Recorder recorder = new Recorder();
            TED ted = new TED(recorder, 47121, 47122);
            ted.Start();
            byte[] input = { 0x01, 0, 5, 4, 0x4F, 0x6C, 0xC3, 0xA1 };
            SendTo(47121, input);
            // The second copy, with the same sequence 5, is expected to be dropped.
            SendTo(47121, input);
            // An answer with no payload is not reported.
            SendTo(47121, 0x80, 0, 0, 0);
            // A frame shorter than four bytes is ignored.
            SendTo(47121, 0x01, 0, 7);
            // The length byte claims 5 bytes but only one follows, so nothing is reported. Its
            // sequence 6 is reused by the last frame, which is still expected.
            SendTo(47121, 0x01, 0, 6, 5, 0x61);
            // A one-byte answer is reported as the decimal text of that byte.
            SendTo(47121, 0x80, 0, 0, 1, 1);
            SendTo(47121, 0x80, 0, 0, 1, 0);
            SendTo(47121, 0x01, 0, 6, 1, 0x78);
            Assert.Equal("receive " + IP + " Olá", recorder.Next());
            Assert.Equal("receive " + IP + " 1", recorder.Next());
            Assert.Equal("receive " + IP + " 0", recorder.Next());
            Assert.Equal("receive " + IP + " x", recorder.Next());
            // A short wait shows that no other frame was reported.
            Assert.Null(recorder.Next(300));
            ted.Stop();
        }

        [Fact]
        public void StartBindsBothPortsAndStopFreesThem()
        {
            Recorder recorder = new Recorder();
            TED ted = new TED(recorder, 47131, 47132);
            ted.Start();
            // A second TED that shares the data port fails to start.
            Assert.Throws<SocketException>(() => new TED(recorder, 47131, 47133).Start());
            ted.Stop();
            SendTo(47132, 0x01);
            SendTo(47131, 0x01, 0, 1, 1, 0x61);
            // Once stopped, neither port gives any listener call.
            Assert.Null(recorder.Next(300));
            // A new instance can bind the same ports, so Stop released them.
            TED again = new TED(recorder, 47131, 47132);
            again.Start();
            again.Stop();
            // The same instance can start again after Stop.
            ted.Start();
            SendTo(47131, 0x01, 0, 2, 1, 0x62);
            Assert.Equal("receive " + IP + " b", recorder.Next());
            // Stop ends the waiting receives and reports nothing of them.
            ted.Stop();
            Assert.Null(recorder.Next(300));
        }
    }
}
