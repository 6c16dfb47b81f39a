/*
 * Common contract for modem readers: set credentials and host, connect, read line statistics, then
 * close.
 */
namespace Modems
{
    public interface IModem
    {
        void SetUser(string user);
        void SetPass(string pass);
        void SetHost(string host);
        bool Connect();
        ModemData Read();
        void Close();
    }
}
