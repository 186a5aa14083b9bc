/*
 * Holds the WinSCard and WinIOCtl implementations that the reader classes call. They default to
 * the classes that pass each call on to WinSCard.dll and WinIOCtl, and can be replaced, for
 * example by a substitute for the reader devices.
 */
namespace ChipEncoding.NativeCalls
{
    public static class Native
    {
        public static IWinSCard WinSCard { get; set; } = new NativeWinSCard();

        public static IWinIOCtl WinIOCtl { get; set; } = new NativeWinIOCtl();
    }
}
