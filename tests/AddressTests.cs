/*
 * Checks Address against the devices found through HPBUIO_DEVICES. Each factory must return an
 * Address for a known IP address, port or queue and null for an unknown one. GetDeviceAttributes
 * is tested through both its string overload and its raw-buffer overload, and an Address with no
 * handle is tested too. WSD port resolution and locale strings are checked by return code and
 * content, where 0 means success.
 */
using System;
using System.Runtime.InteropServices;
using UnifiedIODotNET;
using Xunit;

namespace UnifiedIODotNET.Tests
{
    // Runs against the stand-in printer in stubs/devices (HPBUIO_DEVICES).
    public class AddressTests
    {
        [Fact]
        public void OpensByIPAddressPortNameAndQueueName()
        {
            // Each address is disposed as soon as its null check passes, so only one is open at a
            // time.
            foreach (Address address in new[] { Address.CreateAddressFromIPAddress("127.0.0.1"),
                Address.CreateAddressFromPortName("USB001"), Address.CreateAddressFromQueueName("Office Printer") })
            {
                Assert.NotNull(address);
                address.Dispose();
            }
            Assert.Null(Address.CreateAddressFromIPAddress("not-an-ip"));
            Assert.Null(Address.CreateAddressFromPortName("USB999"));
            Assert.Null(Address.CreateAddressFromQueueName("No Such Queue"));
        }

        [Fact]
        public void ReadsDeviceAttributesByIoctlCode()
        {
            string id;
            using (Address address = Address.CreateAddressFromPortName("USB001"))
            {
                Assert.Equal(0, address.GetDeviceAttributes(ioctl.IOCTL_USBPRINT_GET_1284_ID, out id));
                Assert.StartsWith("MFG:Stand-in;", id);
                Assert.Contains("SN:SN0001;", id);

                // The input buffer holds the one-byte descriptor type. Output is 18 bytes, the
                // size of a USB device descriptor, whose first byte (bLength) is 18 and whose
                // second byte is the descriptor type.
                IntPtr input = Marshal.AllocHGlobal(1), output = Marshal.AllocHGlobal(18);
                Marshal.WriteByte(input, (byte)DescriptorType.USB_DEVICE_DESCRIPTOR_TYPE);
                // Output is passed by ref, so the reads below use whatever pointer it holds after
                // the call.
                Assert.Equal(0, address.GetDeviceAttributes(ioctl.IOCTL_GET_USB_DESCRIPTOR, input, 1, ref output, 18));
                Assert.Equal(18, Marshal.ReadByte(output, 0));
                Assert.Equal((byte)DescriptorType.USB_DEVICE_DESCRIPTOR_TYPE, Marshal.ReadByte(output, 1));
                Marshal.FreeHGlobal(input);
                Marshal.FreeHGlobal(output);

                // This device is expected to return nonzero for the LPT status code.
                Assert.NotEqual(0, address.GetDeviceAttributes(ioctl.IOCTL_USBPRINT_GET_LPT_STATUS, out id));
            }

            // With no handle nothing is written, so nothing but zeros may come back.
            IntPtr bytes = Marshal.AllocHGlobal(18);
            Assert.Equal(0, new Address().GetDeviceAttributes(ioctl.IOCTL_USBPRINT_GET_1284_ID, out id));
            Assert.Equal(string.Empty, id);
            Assert.Equal(0, new Address().GetDeviceAttributes(ioctl.IOCTL_GET_USB_DESCRIPTOR, IntPtr.Zero, 0, ref bytes, 18));
            // The unmanaged buffer is copied into a managed array so it can be compared element by
            // element with a fresh 18-byte array.
            byte[] copy = new byte[18];
            Marshal.Copy(bytes, copy, 0, 18);
            Marshal.FreeHGlobal(bytes);
            Assert.Equal(new byte[18], copy);
        }

        [Fact]
        public void ResolvesWSDPortToIPAddress()
        {
            string ip;
            Assert.Equal(0, Address.GetIPAddressFromWSDPort("WSD-0001", out ip));
            Assert.Equal("127.0.0.1", ip);
            // With 0 as the third argument, the same port yields -2 instead of 0.
            Assert.Equal(-2, Address.GetIPAddressFromWSDPort("WSD-0001", out ip, 0));
        }

        [Fact]
        public void FetchesLocaleStrings()
        {
            using (Address address = Address.CreateAddressFromQueueName("Office Printer"))
            {
                string strings;
                Assert.Equal(0, address.GetDeviceLocaleStrings("en", out strings));
                Assert.Contains("Ready=Ready", strings);
                // An unknown locale code must return nonzero.
                Assert.NotEqual(0, address.GetDeviceLocaleStrings("xx", out strings));
            }
        }
    }
}
