/*
 * Computes Windows device I/O control codes as static int fields, eleven for the USB scan device
 * type and five for the unknown device type. All of them use buffered transfer and any access. A
 * private helper packs each code with the standard CTL_CODE bit layout.
 */
namespace UnifiedIODotNET
{
    /// <summary>
    /// The codes are computed once by the static initializer. The private values are const and
    /// inlined at compile time, so declaring them after the fields that use them is harmless.
    /// </summary>
    public class ioctl
    {
        /// <summary>
        /// Example: 0x8000 &lt;&lt; 16 is 0x80000000, which sets the sign bit. With the function
        /// 0x800 &lt;&lt; 2 = 0x2000, this code is 0x80002000 and is stored as a negative int. The
        /// shift runs unchecked, so no exception occurs.
        /// </summary>
        public static int IOCTL_GET_VERSION = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 0, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_CANCEL_IO = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 1, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_WAIT_ON_DEVICE_EVENT = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 2, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_READ_REGISTERS = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 3, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_WRITE_REGISTERS = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 4, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_GET_CHANNEL_ALIGN_RQST = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 5, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_GET_DEVICE_DESCRIPTOR = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 6, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_RESET_PIPE = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 7, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_GET_USB_DESCRIPTOR = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 8, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_SEND_USB_REQUEST = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 9, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_GET_PIPE_CONFIGURATION = CTL_CODE(FILE_DEVICE_USB_SCAN, IOCTL_INDEX + 10, METHOD_BUFFERED, FILE_ANY_ACCESS);

        /// <summary>
        /// Example: 0x22 &lt;&lt; 16 = 0x220000 and 12 &lt;&lt; 2 = 0x30, giving 0x220030. Because
        /// USBPRINT_IOCTL_INDEX is zero, the function numbers here start directly at 12.
        /// </summary>
        public static int IOCTL_USBPRINT_GET_LPT_STATUS = CTL_CODE(FILE_DEVICE_UNKNOWN, USBPRINT_IOCTL_INDEX + 12, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_USBPRINT_GET_1284_ID = CTL_CODE(FILE_DEVICE_UNKNOWN, USBPRINT_IOCTL_INDEX + 13, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_USBPRINT_VENDOR_SET_COMMAND = CTL_CODE(FILE_DEVICE_UNKNOWN, USBPRINT_IOCTL_INDEX + 14, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_USBPRINT_VENDOR_GET_COMMAND = CTL_CODE(FILE_DEVICE_UNKNOWN, USBPRINT_IOCTL_INDEX + 15, METHOD_BUFFERED, FILE_ANY_ACCESS);
        public static int IOCTL_USBPRINT_SOFT_RESET = CTL_CODE(FILE_DEVICE_UNKNOWN, USBPRINT_IOCTL_INDEX + 16, METHOD_BUFFERED, FILE_ANY_ACCESS);

        private const int FILE_DEVICE_USB_SCAN = 0x00008000;
        private const int IOCTL_INDEX = 0x0800;
        private const int METHOD_BUFFERED = 0;
        private const int FILE_ANY_ACCESS = 0;

        private const int USBPRINT_IOCTL_INDEX = 0;
        private const int FILE_DEVICE_UNKNOWN = 0x00000022;
        /// <summary>
        /// Construct the Control code for ioctl
        /// </summary>
        private static int CTL_CODE(int DeviceType, int Function, int Method, int Access)
        {
            // Bits 16 and up hold the device type, bits 14 to 15 the access, bits 2 to 13 the
            // function and bits 0 to 1 the method. The parts are ORed without masking, so a
            // function above 0xFFF would spill into the access bits.
            return ((DeviceType << 16) | (Access << 14) | (Function << 2) | Method);
        }
    }
}
