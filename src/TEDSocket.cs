/*
 * Provides the UDP transport. Start binds one UdpClient on the data port and one on the broadcast
 * port, then runs a Task per client that blocks in Receive and forwards each datagram to the
 * listener with the sender's address and the local port. Outgoing frames share one socket and
 * always go to the data port of the given IP. Stop sets the shared stop flag and closes both
 * clients so the loops end.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TEDDLL
{
    internal class TEDSocket
    {
        private int dataPort;
        private int broadcastPort;
        /// <summary>
        /// Every Send uses this socket, and Stop never closes it, so sending still works after
        /// Stop.
        /// </summary>
        private Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private TEDSocketListener listener = null;
        private UdpClient dataReceiver;
        private UdpClient broadcastReceiver;
        private bool stop = false;

        private TEDSocket()
        {
        }

        public TEDSocket(TEDSocketListener listener, int dataPort = 8, int broadcastPort = 55555)
        {
            this.listener = listener;
            this.dataPort = dataPort;
            this.broadcastPort = broadcastPort;
        }

        public void Start()
        {
            stop = false;
            // Each UdpClient constructor binds its port, so Start throws if a port is already
            // taken, for example when it is called twice without Stop.
            broadcastReceiver = new UdpClient(broadcastPort);
            dataReceiver = new UdpClient(dataPort);
            StartBroadcastReceiver();
            StartDataReceiver();
        }

        private void StartDataReceiver()
        {
            Task.Run(() =>
            {
                // The using disposes the client when the loop or Receive exits.
                using (UdpClient receiver = dataReceiver)
                {
                    // Receive blocks until a datagram arrives or Stop closes the receiver.
                    while (!stop)
                    {
                        IPEndPoint ip = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = receiver.Receive(ref ip);
                        string ipAddress = ip.Address.ToString();
                        // Rechecking stop drops a datagram that arrives while Stop is closing the
                        // clients.
                        if (listener != null && !stop)
                        {
                            listener.OnSocketReceive(ipAddress, dataPort, data);
                        }
                    }
                }
            });
        }
        private void StartBroadcastReceiver()
        {
            Task.Run(() =>
            {
                using (UdpClient receiver = broadcastReceiver)
                {
                    while (!stop)
                    {
                        IPEndPoint ip = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = receiver.Receive(ref ip);
                        string ipAddress = ip.Address.ToString();
                        if (listener != null && !stop)
                        {
                            listener.OnSocketReceive(ipAddress, broadcastPort, data);
                        }
                    }
                }
            });
        }

        public void Stop()
        {
            // Closing the receivers ends each blocked Receive and frees both ports; what that Receive
            // returns is not reported, and Start clears stop again.
            stop = true;
            broadcastReceiver?.Close();
            dataReceiver?.Close();
        }

        public void Send(string ip, byte[] data)
        {
            sender.SendTo(data, new IPEndPoint(IPAddress.Parse(ip), dataPort));
        }

    }
}
