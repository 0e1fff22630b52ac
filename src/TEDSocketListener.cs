/*
 * Receives each datagram from TEDSocket with its sender IP and local port.
 */
namespace TEDDLL
{
    internal interface TEDSocketListener
    {
        void OnSocketReceive(string ip, int port, byte[] buffer);
    }
}
