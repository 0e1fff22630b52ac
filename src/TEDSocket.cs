using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TEDDLL
{
    internal class TEDSocket
    {
        private int dataPort;
        private int broadcastPort;
        private Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private TEDSocketListener listener = null;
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
            StartBroadcastReceiver();
            StartDataReceiver();
        }

        private void StartDataReceiver()
        {
            Task.Run(() =>
            {
                // Each receiver binds its own port; an occupied port makes the task fail without
                // reaching the caller.
                using (UdpClient receiver = new UdpClient(dataPort))
                {
                    // Receive blocks, so the stop flag is only seen after the next datagram
                    // arrives on this port.
                    while (!stop)
                    {
                        IPEndPoint ip = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = receiver.Receive(ref ip);
                        string ipAddress = ip.Address.ToString();
                        if (listener != null)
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
                using (UdpClient receiver = new UdpClient(broadcastPort))
                {
                    while (!stop)
                    {
                        IPEndPoint ip = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = receiver.Receive(ref ip);
                        string ipAddress = ip.Address.ToString();
                        if (listener != null)
                        {
                            listener.OnSocketReceive(ipAddress, broadcastPort, data);
                        }
                    }
                }
            });
        }

        public void Stop()
        {
            // Does not close the receivers; each loop exits only after one more datagram.
            stop = true;
        }

        public void Send(string ip, byte[] data)
        {
            // Every command goes to the data port of the terminal; ip must be a literal address,
            // as Parse accepts no host names.
            sender.SendTo(data, new IPEndPoint(IPAddress.Parse(ip), dataPort));
        }

    }
}
