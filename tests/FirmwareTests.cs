/*
 * Sends a five-byte image through USBFirmwareUpdateProvider and reads it back from the firmware
 * file of USB001. The required order is create provider, find a connection by serial, write,
 * close, then read the file.
 */
using System;
using System.IO;
using UnifiedIODotNET;
using Xunit;

namespace UnifiedIODotNET.Tests
{
    public class FirmwareTests
    {
        [Fact]
        public void SendsFirmwareToTheDeviceWithThatSerial()
        {
            string firmware = Path.Combine(Environment.GetEnvironmentVariable("HPBUIO_DEVICES"), "USB001", "firmware");
            // The file is deleted first, so the final read sees only this run's bytes.
            File.Delete(firmware);
            byte[] data = { 0x46, 0x57, 0x00, 0x01, 0xFF };
            IntPtr provider = USBFirmwareUpdateProvider.CreateFWUpdateProvider();
            // The Address is disposed before the write, and the write is still expected to
            // succeed.
            using (Address address = new Address())
            {
                Assert.False(USBFirmwareUpdateProvider.GetDeviceConnection(provider, "NO-SUCH-SERIAL", address));
                Assert.True(USBFirmwareUpdateProvider.GetDeviceConnection(provider, "SN0001", address));
            }
            // The return value is the byte count written.
            Assert.Equal(data.Length, USBFirmwareUpdateProvider.WriteFirmwareUpdateData(provider, data, data.Length));
            USBFirmwareUpdateProvider.CloseDeviceConnection(provider);
            Assert.Equal(data, File.ReadAllBytes(firmware));
        }
    }
}
