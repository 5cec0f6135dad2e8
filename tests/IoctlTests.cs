/*
 * Pins the numeric values of the ioctl constants.
 */
using UnifiedIODotNET;
using Xunit;

namespace UnifiedIODotNET.Tests
{
    public class IoctlTests
    {
        [Fact]
        public void CodesFollowTheCtlCodeLayout()
        {
            // unchecked is needed because 0x80002000 exceeds int.MaxValue, so the cast wraps to a
            // negative int.
            Assert.Equal(unchecked((int)0x80002000), ioctl.IOCTL_GET_VERSION);
            Assert.Equal(unchecked((int)0x80002020), ioctl.IOCTL_GET_USB_DESCRIPTOR);
            // The function number sits two bits up, so ten functions later adds 4*10.
            Assert.Equal(ioctl.IOCTL_GET_VERSION + 4 * 10, ioctl.IOCTL_GET_PIPE_CONFIGURATION);
            Assert.Equal(0x220030, ioctl.IOCTL_USBPRINT_GET_LPT_STATUS);
            Assert.Equal(0x220034, ioctl.IOCTL_USBPRINT_GET_1284_ID);
            Assert.Equal(0x220040, ioctl.IOCTL_USBPRINT_SOFT_RESET);
        }
    }
}
