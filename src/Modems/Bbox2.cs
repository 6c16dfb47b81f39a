/*
 * Reuses the Sagem telnet reader, changing only the default password.
 */
namespace Modems
{
    public class Bbox2 : Sagem
    {
        public static string MODEM_NAME = "Bbox2";
        public Bbox2()
        {
            Pass = "BGCVDSL2";
        }
    }
}
