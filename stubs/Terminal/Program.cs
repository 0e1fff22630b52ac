// Stand-in for the terminal device, which we do not have: it announces itself to the computer,
// prints each command frame it receives, answers it as the library expects, and sends each line
// typed on its standard input as an input frame.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Terminal
{
    class Program
    {
        static void Main(string[] args)
        {
            IPAddress computer = IPAddress.Parse(args[0]);
            int dataPort = args.Length > 1 ? int.Parse(args[1]) : 8;
            int broadcastPort = args.Length > 2 ? int.Parse(args[2]) : 55555;
            IPEndPoint data = new IPEndPoint(computer, dataPort);
            UdpClient socket = new UdpClient(dataPort);
            socket.Send(new byte[] { 0x20, 0x00, 0x00, 0x00 }, 4, new IPEndPoint(computer, broadcastPort));

            Task.Run(() =>
            {
                byte sequence = 0;
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    byte[] text = Encoding.UTF8.GetBytes(line);
                    byte[] frame = new byte[4 + text.Length];
                    frame[0] = 0x01;
                    frame[2] = ++sequence;
                    frame[3] = (byte) text.Length;
                    text.CopyTo(frame, 4);
                    socket.Send(frame, frame.Length, data);
                }
            });

            byte digital = 0;
            while (true)
            {
                IPEndPoint from = null;
                byte[] frame = socket.Receive(ref from);
                if (frame.Length < 4) continue;
                string text = Encoding.UTF8.GetString(frame, 4, Math.Min(frame[3], frame.Length - 4));
                string state = frame.Length > 4 && frame[4] == 1 ? "on" : "off";
                switch (frame[0])
                {
                    case 0x20: Console.WriteLine("connected " + text); break;
                    case 0x01: Console.WriteLine("display " + text); break;
                    case 0x03: Console.WriteLine("clear"); break;
                    case 0x02: Console.WriteLine("beep"); break;
                    case 0x05: Console.WriteLine("beep " + frame[4]); break;
                    case 0x08: Console.WriteLine("com1 " + state); break;
                    case 0x06: Console.WriteLine("com1 " + text); break;
                    case 0x09: Console.WriteLine("com2 " + state); break;
                    case 0x07: Console.WriteLine("com2 " + text); break;
                    case 0x11: Console.WriteLine("list clear"); break;
                    case 0x12: Console.WriteLine("list add " + text); break;
                    case 0x13: Console.WriteLine("header " + state); break;
                    case 0x0E: Console.WriteLine("digital on"); digital = 1; break;
                    case 0x0F: Console.WriteLine("digital off"); digital = 0; break;
                    case 0x0D:
                        Console.WriteLine("digital read");
                        socket.Send(new byte[] { 0x80, 0x00, 0x00, 0x01, digital }, 5, data);
                        continue;
                    default: continue;
                }
                socket.Send(new byte[] { 0x80, 0x00, 0x00, 0x00 }, 4, data);
            }
        }
    }
}
