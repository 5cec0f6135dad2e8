/*
 * Static P/Invoke wrappers for the hpbuio USB firmware-update exports. Each wrapper picks the
 * hpbuio64 or hpbuio32 export from the process's pointer size. Every method takes the native
 * provider as an IntPtr, like the one CreateFWUpdateProvider returns. Instances hold no state, so
 * Dispose has nothing to release.
 */
using System;
using System.Runtime.InteropServices;

namespace UnifiedIODotNET
{
    public class USBFirmwareUpdateProvider : IDisposable
    {
        /// <summary>
        /// Returns the native provider handle as an IntPtr; this class does not store it.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "CreateFWUpdateProvider", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateFWUpdateProvider32();

        [DllImport("hpbuio64", EntryPoint = "CreateFWUpdateProvider", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateFWUpdateProvider64();
        
        /// <summary>
        /// Finds the device by serial number and passes an address pointer; the result is marshaled
        /// as a boolean.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "GetDeviceConnection", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDeviceConnection32(IntPtr Provider, string deviceSerialNumber, IntPtr addressObj);

        [DllImport("hpbuio64", EntryPoint = "GetDeviceConnection", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDeviceConnection64(IntPtr Provider, string deviceSerialNumber, IntPtr addressObj);
        
        /// <summary>
        /// This overload takes an Address object and is bound to the same export. The wrappers
        /// below do not call it.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "GetDeviceConnection", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDeviceConnection32(IntPtr Provider, Address AddressObj);


        [DllImport("hpbuio64", EntryPoint = "GetDeviceConnection", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern bool GetDeviceConnection64(IntPtr Provider, Address AddressObj);
        
        [DllImport("hpbuio32", EntryPoint = "CloseDeviceConnection", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void CloseDeviceConnection32(IntPtr Provider);

        [DllImport("hpbuio64", EntryPoint = "CloseDeviceConnection", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void CloseDeviceConnection64(IntPtr Provider);
        
        /// <summary>
        /// The byte array is passed as a pointer to its elements, and length tells the native side
        /// how many bytes to read from it.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "WriteFirmwareUpdateData", CharSet = CharSet.Ansi,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteFirmwareUpdateData32(IntPtr Provider, byte[] Buffer, int length);

        [DllImport("hpbuio64", EntryPoint = "WriteFirmwareUpdateData", CharSet = CharSet.Ansi,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteFirmwareUpdateData64(IntPtr Provider, byte[] Buffer, int length);
        
        /// <summary>
        /// Chooses the export from IntPtr.Size, where 8 means a 64-bit process that must load
        /// hpbuio64.
        /// </summary>
        public static IntPtr CreateFWUpdateProvider()
        {
            if (IntPtr.Size == 8)
            {
                return USBFirmwareUpdateProvider.CreateFWUpdateProvider64();
            }
            else
                return USBFirmwareUpdateProvider.CreateFWUpdateProvider32();
        }
        public static bool GetDeviceConnection(IntPtr Provider, string deviceSerialNumber, Address addressObj)
        {
            if (IntPtr.Size == 8)
            {
                // Address.GetAddress(addressObj) supplies the IntPtr third argument, which selects
                // the serial-number overload rather than the Address one.
                return GetDeviceConnection64(Provider,deviceSerialNumber , Address.GetAddress(addressObj));
            }
            else
                return GetDeviceConnection32(Provider, deviceSerialNumber, Address.GetAddress(addressObj));
        }
        /// <summary>
        /// Closes the device connection on the given provider.
        /// </summary>
        public static void CloseDeviceConnection(IntPtr Provider)
        {
            if (IntPtr.Size == 8)
            {
                USBFirmwareUpdateProvider.CloseDeviceConnection64(Provider);
            }
            else
                USBFirmwareUpdateProvider.CloseDeviceConnection32(Provider);
        }
        public static int WriteFirmwareUpdateData(IntPtr Provider, byte[] Buffer, int length)
        {
            if (IntPtr.Size == 8)
            {
                // Returns the native int result unchanged.
                return USBFirmwareUpdateProvider.WriteFirmwareUpdateData64(Provider, Buffer, length);
            }
            else
                return USBFirmwareUpdateProvider.WriteFirmwareUpdateData32(Provider, Buffer, length);
        }
        /// <summary>
        /// Empty because the class holds no fields; native cleanup goes through
        /// CloseDeviceConnection.
        /// </summary>
        public void Dispose()
        {
            
        }
    }
}
