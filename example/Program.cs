/*
 * Each line is split into at most three fields, checked, and mapped to one TED command for the
 * given address. Start runs before input is read so that connects and input can be printed while
 * the loop waits. Stop runs after "stop" or end of input.
 */
using System;
using System.Net;
using TEDDLL;

namespace Example
{
    /// <summary>
    /// Drives terminals from lines "command ip [text]" on standard input and prints what they report.
    /// </summary>
    class Program : TEDListener
    {
        /// <summary>
        /// Printed for a line with no valid address or with an unknown command; the line is then
        /// skipped.
        /// </summary>
        private const string USAGE = "usage: beep|clear|display|com1on|com1off|com1|com2on|com2off|com2|listclear|listadd|headeron|headeroff|digitalon|digitaloff|digitalread <ip> [text], or stop";

        public void OnTEDConnect(string ip)
        {
            Console.WriteLine("connect " + ip);
        }

        public void OnTEDReceive(string ip, string data, int header)
        {
            Console.WriteLine("receive " + ip + " " + data);
        }

        static void Main(string[] args)
        {
            // Two arguments are both parsed as ports: the first is the port commands go to and
            // input arrives on, the second the port where terminals announce themselves, as in the
            // tests. Any other argument count uses the parameterless constructor.
            TED ted = args.Length == 2 ? new TED(new Program(), int.Parse(args[0]), int.Parse(args[1])) : new TED(new Program());
            ted.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Split(new[] { ' ' }, 3);
                // Checked before the address, so "stop" needs no further fields.
                if (parts[0] == "stop") break;
                IPAddress address;
                // The parsed address is used only as a check; TED receives the original string.
                if (parts.Length < 2 || !IPAddress.TryParse(parts[1], out address))
                {
                    Console.WriteLine(USAGE);
                    continue;
                }
                string ip = parts[1];
                string text = parts.Length > 2 ? parts[2] : "";
                switch (parts[0])
                {
                    // A beep line with no text gives a count of 0.
                    case "beep": ted.Beep(ip, text == "" ? 0 : int.Parse(text)); break;
                    case "clear": ted.DisplayClear(ip); break;
                    case "display": ted.DisplaySend(ip, text); break;
                    case "com1on": ted.Com1On(ip); break;
                    case "com1off": ted.Com1Off(ip); break;
                    case "com1": ted.Com1Send(ip, text); break;
                    case "com2on": ted.Com2On(ip); break;
                    case "com2off": ted.Com2Off(ip); break;
                    case "com2": ted.Com2Send(ip, text); break;
                    case "listclear": ted.ListClear(ip); break;
                    case "listadd": ted.ListAdd(ip, text); break;
                    case "headeron": ted.HeaderOn(ip); break;
                    case "headeroff": ted.HeaderOff(ip); break;
                    case "digitalon": ted.DigitalOn(ip); break;
                    case "digitaloff": ted.DigitalOff(ip); break;
                    case "digitalread": ted.DigitalRead(ip); break;
                    default: Console.WriteLine(USAGE); break;
                }
            }
            // Frees both ports, as the tests check.
            ted.Stop();
        }
    }
}
