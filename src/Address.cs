/*
 * Wraps a native address handle for a device, reached by port name, IP address or queue name, and
 * forwards calls on it to a native library. Each call picks the 64-bit or 32-bit entry point by
 * IntPtr.Size. The static factories pass the returned handle through CreateAddress, which turns
 * zero into null. From a live handle an instance creates HTTPRequest and MIBConnection wrappers,
 * reads device attributes into managed buffers and fetches locale strings. GetIPAddressFromWSDPort
 * needs no instance at all. Dispose releases the address handle and zeroes the stored pointers,
 * after which the address-based methods take their zero-handle paths.
 */
using System;
using System.Runtime.InteropServices;

namespace UnifiedIODotNET
{
    /// <summary>
    /// Owns one native address handle. The request and connection handles it creates are passed on
    /// to the wrapper objects, and Dispose releases only the address handle through native code.
    /// </summary>
    public class Address : IDisposable
    {
        /// <summary>
        /// pAddress is the wrapped native handle. pHTTPRequest and pMIBConnection receive the
        /// handle from the latest creation call, so each new request or connection overwrites the
        /// value held before.
        /// </summary>
        private IntPtr pAddress, pHTTPRequest, pMIBConnection;
        /// <summary>
        /// Every native function is declared twice with the same entry point, once per bitness
        /// library. The wrappers below choose by IntPtr.Size, which is 8 in a 64-bit process and 4
        /// in a 32-bit one, so the library matching the process is the only one loaded.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "CreateAddressFromPortName", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateAddressFromPortName32(string strPortName);
        [DllImport("hpbuio64", EntryPoint = "CreateAddressFromPortName", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateAddressFromPortName64(string strPortName);
        
        [DllImport("hpbuio32", EntryPoint = "CreateAddressFromIPAddress", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateAddressFromIPAddress32(string strIPAddress);
        [DllImport("hpbuio64", EntryPoint = "CreateAddressFromIPAddress", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateAddressFromIPAddress64(string strIPAddress);
        
        [DllImport("hpbuio32", EntryPoint = "CreateAddressFromQueueName", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateAddressFromQueueName32(string strQueueName);
        [DllImport("hpbuio64", EntryPoint = "CreateAddressFromQueueName", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateAddressFromQueueName64(string strQueueName);
        
        /// <summary>
        /// Both request functions write the new handle through the ref parameter and return a
        /// status that the wrappers compare with Constants.S_OK.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "CreateHTTPRequest", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateHTTPRequest32(IntPtr pAddress, ref IntPtr pHTTPRequest, StreamType sType);
        [DllImport("hpbuio64", EntryPoint = "CreateHTTPRequest", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateHTTPRequest64(IntPtr pAddress, ref IntPtr pHTTPRequest, StreamType sType);
        
        [DllImport("hpbuio32", EntryPoint = "CreateHTTPRequestEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateHTTPRequestEx32(IntPtr pAddress, ref IntPtr pHTTPRequest, StreamType sType);
        [DllImport("hpbuio64", EntryPoint = "CreateHTTPRequestEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateHTTPRequestEx64(IntPtr pAddress, ref IntPtr pHTTPRequest, StreamType sType);
        
        [DllImport("hpbuio32", EntryPoint = "DisposeAddress", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DisposeAddress32(IntPtr pAddress);
        [DllImport("hpbuio64", EntryPoint = "DisposeAddress", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DisposeAddress64(IntPtr pAddress);
        
        /// <summary>
        /// The caller allocates the buffer and passes its size in bytes, and the native side fills
        /// it.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "GetDeviceAttribute", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDeviceAttribute32(IntPtr pAddress, int IoControlCode, IntPtr buff, int size);
        [DllImport("hpbuio64", EntryPoint = "GetDeviceAttribute", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDeviceAttribute64(IntPtr pAddress, int IoControlCode, IntPtr buff, int size);
        
        /// <summary>
        /// The Ext entry point is bound under the same managed names as an overload that takes
        /// separate input and output buffers.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "GetDeviceAttributeExt", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDeviceAttribute32(IntPtr pAddress, int IoControlCode, IntPtr InBuffer, int InBufferSize, IntPtr outBuffer, int outBufferSize);
        [DllImport("hpbuio64", EntryPoint = "GetDeviceAttributeExt", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDeviceAttribute64(IntPtr pAddress, int IoControlCode, IntPtr InBuffer, int InBufferSize, IntPtr outBuffer, int outBufferSize);
        
        [DllImport("hpbuio32", EntryPoint = "CreateMIBConnection", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateMIBConnection32(IntPtr pAddress, ref IntPtr pMIBConnection);
        [DllImport("hpbuio64", EntryPoint = "CreateMIBConnection", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateMIBConnection64(IntPtr pAddress, ref IntPtr pMIBConnection);
        
        /// <summary>
        /// Writes the resolved address into a buffer allocated by the caller, limited to size
        /// bytes.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "ResolveWSDPortToIPAddress", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ResolveWSDPortToIPAddress32(string pWSDportName, IntPtr pIPAddressBuffer, int size);
        [DllImport("hpbuio64", EntryPoint = "ResolveWSDPortToIPAddress", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ResolveWSDPortToIPAddress64(string pWSDportName, IntPtr pIPAddressBuffer, int size);

        /// <summary>
        /// These come from a second pair of libraries. The buffer GetDeviceLocaleStrings hands back
        /// is released below with DisposeStringBuffer from the same pair.
        /// </summary>
        [DllImport("hpbuiodm32", EntryPoint = "GetDeviceLocaleStrings", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDeviceLocaleStrings32(IntPtr pAddress, string langCode, ref IntPtr ptrBuffer);
        [DllImport("hpbuiodm64", EntryPoint = "GetDeviceLocaleStrings", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetDeviceLocaleStrings64(IntPtr pAddress, string langCode, ref IntPtr ptrBuffer);

        [DllImport("hpbuiodm32", EntryPoint = "DisposeStringBuffer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DisposeStringBuffer32(IntPtr ptrBuffer);
        [DllImport("hpbuiodm64", EntryPoint = "DisposeStringBuffer", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DisposeStringBuffer64(IntPtr ptrBuffer);

        /// <summary>
        /// With pAddress zero, the creation methods return null and the attribute reads return S_OK
        /// with empty results.
        /// </summary>
        public Address()
        {
            this.pAddress = IntPtr.Zero;
            this.pHTTPRequest = IntPtr.Zero;
            this.pMIBConnection = IntPtr.Zero;
        }

        /// <summary>
        /// Stores the handle without checking it; CreateAddress is the path that screens out zero.
        /// </summary>
        public Address(IntPtr pAddress)
        {
            this.pAddress = pAddress;
            this.pHTTPRequest = IntPtr.Zero;
            this.pMIBConnection = IntPtr.Zero;
        }
        /// <summary>
        /// A zero handle from native code becomes null through CreateAddress rather than an Address
        /// with an empty handle.
        /// </summary>
        public static Address CreateAddressFromPortName(string strPortName)
        {
            if (IntPtr.Size == 8)
                return CreateAddress(CreateAddressFromPortName64(strPortName));
            else
                return CreateAddress(CreateAddressFromPortName32(strPortName));
        }
        public static Address CreateAddressFromIPAddress(string strIPAddress)
        {
            if (IntPtr.Size == 8)
                return CreateAddress(CreateAddressFromIPAddress64(strIPAddress));
            else
                return CreateAddress(CreateAddressFromIPAddress32(strIPAddress));
        }
        public static Address CreateAddressFromQueueName(string strQueueName)
        {
            if (IntPtr.Size == 8)
                return CreateAddress(CreateAddressFromQueueName64(strQueueName));
            else
                return CreateAddress(CreateAddressFromQueueName32(strQueueName));
        }

        /// <summary>
        /// Defaults to StreamType.LEDM and otherwise behaves like the overload taking a type.
        /// Returns null when pAddress is zero, because returncode keeps E_FAIL, or when the native
        /// call returns anything other than S_OK.
        /// </summary>
        public HTTPRequest CreateHTTPRequest()
        {
            StreamType type = StreamType.LEDM;
            int returncode = Constants.E_FAIL;
            if (pAddress != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    returncode = CreateHTTPRequest64(this.pAddress, ref pHTTPRequest, type);
                else
                    returncode = CreateHTTPRequest32(this.pAddress, ref pHTTPRequest, type);
            }
            // The new handle stays in pHTTPRequest as well as in the returned wrapper. Dispose on
            // this Address only zeroes that field.
            if (returncode == Constants.S_OK)
                return new HTTPRequest(this.pHTTPRequest);
            return null;
        }

        public HTTPRequest CreateHTTPRequest(StreamType type)
        {
            int returncode = Constants.E_FAIL;
            if (pAddress != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    returncode = CreateHTTPRequest64(this.pAddress, ref pHTTPRequest, type);
                else
                    returncode = CreateHTTPRequest32(this.pAddress, ref pHTTPRequest, type);
            }
            if (returncode == Constants.S_OK)
                return new HTTPRequest(this.pHTTPRequest);
            return null;
        }

        /// <summary>
        /// Same flow as CreateHTTPRequest, but through the Ex entry point, with LEDM as the default
        /// stream type.
        /// </summary>
        public HTTPRequest CreateHTTPRequestEx()
        {
            StreamType type = StreamType.LEDM;
            int returncode = Constants.E_FAIL;
            if (pAddress != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    returncode = CreateHTTPRequestEx64(this.pAddress, ref pHTTPRequest, type);
                else
                    returncode = CreateHTTPRequestEx32(this.pAddress, ref pHTTPRequest, type);
            }
            if (returncode == Constants.S_OK)
                return new HTTPRequest(this.pHTTPRequest);
            return null;
        }

        public HTTPRequest CreateHTTPRequestEx(StreamType type)
        {
            int returncode = Constants.E_FAIL;
            if (pAddress != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    returncode = CreateHTTPRequestEx64(this.pAddress, ref pHTTPRequest, type);
                else
                    returncode = CreateHTTPRequestEx32(this.pAddress, ref pHTTPRequest, type);
            }
            if (returncode == Constants.S_OK)
                return new HTTPRequest(this.pHTTPRequest);
            return null;
        }

        /// <summary>
        /// Returns null on a zero address handle or a non-S_OK status. On success the handle is
        /// also kept in pMIBConnection.
        /// </summary>
        public MIBConnection CreateMIBConnection()
        {
            int returncode = Constants.E_FAIL;
            if (pAddress != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    returncode = CreateMIBConnection64(this.pAddress, ref pMIBConnection);
                else
                    returncode = CreateMIBConnection32(this.pAddress, ref pMIBConnection);
            }
            if (returncode == Constants.S_OK)
                return new MIBConnection(this.pMIBConnection);
            return null;
        }
        /// <summary>
        /// Null gate shared by all three factories: a zero handle yields null, and any other value
        /// is wrapped without further checks.
        /// </summary>
        public static Address CreateAddress(IntPtr pAddress)
        {
            if (pAddress!= IntPtr.Zero)
                return new Address(pAddress);
            return null;
        }

        /// <summary>
        /// Returns 0 without calling native code when the address handle is zero. In that case, or
        /// when the native side writes nothing, the buffer is read back empty.
        /// </summary>
        public int GetDeviceAttributes(int IoControlCode, out string attributeBuffer, int size = 1024)
        {
            int returnCode = Constants.S_OK;
            attributeBuffer = string.Empty;

            // The buffer is zero-filled so that its first byte is already a terminator before
            // native code runs; with the default size this is 1024 zero bytes.
            IntPtr ptrBuffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, ptrBuffer, size);

            if (pAddress != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    returnCode = GetDeviceAttribute64(pAddress, IoControlCode, ptrBuffer, size);
                else
                    returnCode = GetDeviceAttribute32(pAddress, IoControlCode, ptrBuffer, size);
            }

            // PtrToStringAnsi stops at the first zero byte, so only the text before it reaches
            // attributeBuffer. The unmanaged buffer is freed before returning, and the status is
            // the native one, or S_OK when no call was made.
            attributeBuffer = Marshal.PtrToStringAnsi(ptrBuffer);
            Marshal.FreeHGlobal(ptrBuffer);
            ptrBuffer = IntPtr.Zero;
            return returnCode;
        }

        public int GetDeviceAttributes(int IoControlCode, IntPtr InBuffer, int InBufferSize, ref IntPtr outBuffer, int outBufferSize)
        {
            int returnCode = Constants.S_OK;
            // Native output lands in a private zeroed buffer of outBufferSize bytes. It is then
            // copied through a managed array into the caller's outBuffer, which therefore has to
            // hold at least outBufferSize bytes. Only the memory outBuffer points to is written;
            // the pointer itself is left unchanged.
            IntPtr ptrBuffer = Marshal.AllocHGlobal(outBufferSize);
            Marshal.Copy(new byte[outBufferSize], 0, ptrBuffer, outBufferSize);

            if (pAddress != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    returnCode = GetDeviceAttribute64(pAddress, IoControlCode, InBuffer, InBufferSize, ptrBuffer, outBufferSize);
                else
                    returnCode = GetDeviceAttribute32(pAddress, IoControlCode, InBuffer, InBufferSize, ptrBuffer, outBufferSize);
            }

            // With a zero address handle, the caller still receives outBufferSize zero bytes and
            // S_OK.
            byte[] myBuffer = new byte[outBufferSize];
            Marshal.Copy(ptrBuffer, myBuffer, 0, outBufferSize);
            Marshal.Copy(myBuffer, 0, outBuffer, myBuffer.Length);
            Marshal.FreeHGlobal(ptrBuffer);
            ptrBuffer = IntPtr.Zero;
            return returnCode;
        }

        /// <summary>
        /// Static, so it works without an Address instance. The default buffer size is
        /// Constants.PORTMAXLENGTH bytes.
        /// </summary>
        public static int GetIPAddressFromWSDPort(string pWSDPort, out string pIPAddress, int size = Constants.PORTMAXLENGTH)
        {
            int returnCode = Constants.S_OK;
            pIPAddress = string.Empty;
            IntPtr ptrBuffer = IntPtr.Zero;
            try
            {
                ptrBuffer = Marshal.AllocHGlobal(size);
                // Once allocation succeeds, a size of zero or less returns INVALIDARG without the
                // native call and leaves pIPAddress empty.
                if (size > 0)
                {
                    if (IntPtr.Size == 8)
                        returnCode = ResolveWSDPortToIPAddress64(pWSDPort, ptrBuffer, size);
                    else
                        returnCode = ResolveWSDPortToIPAddress32(pWSDPort, ptrBuffer, size);
                    // PtrToStringAuto reads Unicode on Windows, which matches the Unicode
                    // marshalling of the declaration.
                    pIPAddress = Marshal.PtrToStringAuto(ptrBuffer);
                }
                else
                    returnCode = Constants.INVALIDARG;
            }
            catch (Exception e)
            {
                // Any exception, whether from allocation, the native call or marshalling, is
                // printed to the console and reported as E_FAIL. The finally block still frees the
                // buffer.
                Console.WriteLine("{0} Something went wrong", e.Message);
                returnCode = Constants.E_FAIL;
            }
            finally
            {
                Marshal.FreeHGlobal(ptrBuffer);
                ptrBuffer = IntPtr.Zero;
            }
            return returnCode;
        }

        /// <summary>
        /// The native side allocates the string buffer. The return code is the fetch's, or the
        /// DisposeStringBuffer call's when the fetch succeeded.
        /// </summary>
        public int GetDeviceLocaleStrings(string langCode, out string strBuffer)
        {
            int returnCode = Constants.S_OK;
            IntPtr ptrBuffer = IntPtr.Zero;
            strBuffer = string.Empty;
            try
            {
                // A zero address handle skips the fetch, leaving ptrBuffer zero and returnCode
                // S_OK. The string read and the DisposeStringBuffer call below still run.
                if (pAddress != IntPtr.Zero)
                {
                    if (IntPtr.Size == 8)
                        returnCode = GetDeviceLocaleStrings64(pAddress, langCode, ref ptrBuffer);
                    else
                        returnCode = GetDeviceLocaleStrings32(pAddress, langCode, ref ptrBuffer);
                }
                // PtrToStringAuto returns null for a zero pointer, so strBuffer can end up null
                // rather than empty.
                strBuffer = Marshal.PtrToStringAuto(ptrBuffer);
                int disposeCode;
                if (IntPtr.Size == 8)
                    disposeCode = DisposeStringBuffer64(ptrBuffer);
                else
                    disposeCode = DisposeStringBuffer32(ptrBuffer);
                if (returnCode == Constants.S_OK)
                    returnCode = disposeCode;
                ptrBuffer = IntPtr.Zero;
            }
            catch (Exception e)
            {
                // Exceptions are printed to the console and turned into E_FAIL, which replaces any
                // earlier status.
                Console.WriteLine("{0} Something went wrong", e.Message);
                returnCode = Constants.E_FAIL;
            }
            return returnCode;
        }

        /// <summary>
        /// A second call finds pAddress zero and makes no native call. The request and connection
        /// handles are only zeroed here; the HTTPRequest and MIBConnection objects keep their own
        /// copies.
        /// </summary>
        public void Dispose()
        {
            if (pAddress != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    DisposeAddress64(pAddress);
                else
                    DisposeAddress32(pAddress);
            }
            pAddress = IntPtr.Zero;
            pHTTPRequest = IntPtr.Zero;
            pMIBConnection = IntPtr.Zero;
        }
        /// <summary>
        /// Exposes the raw handle to other interop code. A null Address gives IntPtr.Zero, and so
        /// does a disposed one.
        /// </summary>
        public static IntPtr GetAddress(Address Address)
        {
            if (Address != null)
                return Address.pAddress;
            return IntPtr.Zero;
         }
    }
}
