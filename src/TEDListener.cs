/*
 * Events TED raises for device connections and decoded received data.
 */
namespace TEDDLL
{
    public interface TEDListener
    {
        void OnTEDConnect(string ip);
        void OnTEDReceive(string ip, string data, int header);
    }
}
