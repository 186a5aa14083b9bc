/*
 * The default IWinIOCtl: passes each call on to WinIOCtl.
 */
namespace ChipEncoding.NativeCalls
{
    public class NativeWinIOCtl : IWinIOCtl
    {
        public uint CTL_CODE(uint deviceType, uint function, uint method, uint access)
        {
            return WinIOCtl.CTL_CODE(deviceType, function, method, access);
        }

        public uint SCARD_CTL_CODE(uint code)
        {
            return WinIOCtl.SCARD_CTL_CODE(code);
        }
    }
}
