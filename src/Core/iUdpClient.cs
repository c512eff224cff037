/*
 * An empty public class. Its only member is a constructor that takes no arguments and does
 * nothing.
 */
namespace SelreFen.Comm.Core
{
    public class iUdpClient
    {
        public iUdpClient()
        { 
        }
    }
}
