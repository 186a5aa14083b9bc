/*
 * Checks how the native layer packs Windows control codes and smart-card attribute IDs, and which
 * bindings it uses by default.
 */
using ChipEncoding.NativeCalls;
using Xunit;

namespace ChipEncoding.Tests
{
    public class NativeCallsTests
    {
        [Fact]
        public void ControlCodesPackDeviceTypeFunctionMethodAndAccess()
        {
            // CTL_CODE is device << 16 | access << 14 | function << 2 | method, so 0x31 << 16 |
            // 3400 << 2 = 0x313520.
            Assert.Equal(0x310004u, Native.WinIOCtl.SCARD_CTL_CODE(1));
            Assert.Equal(0x313520u, Native.WinIOCtl.SCARD_CTL_CODE(3400));
            Assert.Equal(0x0022C00Bu, Native.WinIOCtl.CTL_CODE(0x22, 0x2, 3, 3));
        }

        [Fact]
        public void AttributeIdsPackClassAndTag()
        {
            // Attribute IDs are class << 16 | tag, for example class 1 with tag 0x100.
            Assert.Equal(0x00010100u, WinSmCrd.SCARD_ATTR_VENDOR_NAME);
            Assert.Equal(0x00010103u, WinSmCrd.SCARD_ATTR_VENDOR_IFD_SERIAL_NO);
            Assert.Equal(0x0007A000u, WinSmCrd.SCARD_ATTR_ESC_RESET);
            Assert.Equal(0x7FFF0003u, WinSmCrd.SCARD_ATTR_DEVICE_FRIENDLY_NAME_A);
        }

        [Fact]
        public void WindowsBindingIsTheDefault()
        {
            Assert.IsType<NativeWinSCard>(Native.WinSCard);
            Assert.IsType<NativeWinIOCtl>(Native.WinIOCtl);
        }
    }
}
