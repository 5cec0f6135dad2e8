/*
 * Wraps a native HTTP response handle from the hpbuio library and turns its status code, content
 * type, content length and body into managed values. Each getter does the same three steps: it
 * checks that the handle is not zero, calls the 32-bit or 64-bit export chosen by the process's
 * pointer size, and converts the result. The content type is read as UTF-16 text, while the body
 * is read either as ANSI text or as exactly GetContentAvailable raw bytes. Dispose only clears the
 * handle, so every getter afterwards returns 0, an empty string or an empty array.
 */
using System;
using System.Runtime.InteropServices;

namespace UnifiedIODotNET 
{
    /// <summary>
    /// class HTTPResponse
    /// </summary>
    public class HTTPResponse : IDisposable
    {
        /// <summary>
        /// Native response handle. While it is zero, no getter calls native code and each returns
        /// its default.
        /// </summary>
        private IntPtr pHTTPResponse = IntPtr.Zero;

        /// <summary>
        /// Each export is declared twice: hpbuio32 for a 32-bit process and hpbuio64 for a 64-bit
        /// one. The wrappers pick one by IntPtr.Size, because a process can only load a DLL of its
        /// own bitness.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "GetStatusCode", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetStatusCode32(IntPtr pHTTPResponse);

        [DllImport("hpbuio64", EntryPoint = "GetStatusCode", CharSet = CharSet.Unicode,
       CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetStatusCode64(IntPtr pHTTPResponse);

        /// <summary>
        /// Returns a pointer to a native UTF-16 string. GetContentType copies that string and frees
        /// nothing.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "GetContentType", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetContentType32(IntPtr pHTTPResponse);

        [DllImport("hpbuio64", EntryPoint = "GetContentType", CharSet = CharSet.Unicode,
       CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetContentType64(IntPtr pHTTPResponse);

        [DllImport("hpbuio32", EntryPoint = "GetContentAvailable", CharSet = CharSet.Unicode,
       CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetContentAvailable32(IntPtr pHTTPResponse);

        [DllImport("hpbuio64", EntryPoint = "GetContentAvailable", CharSet = CharSet.Unicode,
       CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 GetContentAvailable64(IntPtr pHTTPResponse);

        /// <summary>
        /// The result is a raw pointer. GetContent reads it as zero-terminated ANSI text, and
        /// GetContentBytes reads it as GetContentAvailable bytes.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "GetContent", CharSet = CharSet.Ansi,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetContent32(IntPtr pHTTPResponse);

        [DllImport("hpbuio64", EntryPoint = "GetContent", CharSet = CharSet.Ansi,
       CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetContent64(IntPtr pHTTPResponse);
        /// <summary>
        /// HTTPResponse default constructor
        /// </summary>
        public HTTPResponse()
        {
            pHTTPResponse = IntPtr.Zero;
        }
        /// <summary>
        /// HTTPResponse parameterized constructor
        /// </summary>
        /// <param name="pHTTPResponse">HTTP Response pointer</param>
        public HTTPResponse(IntPtr pHTTPResponse)
        {
            // The handle is stored as given; passing IntPtr.Zero gives the same empty wrapper as
            // the default constructor.
            this.pHTTPResponse = pHTTPResponse;
        }
        /// <summary>
        /// Gets the HTTP Status code of the HTTP response
        /// </summary>
        /// <returns>status code</returns>
        public int GetStatusCode()
        {
            int retVal = 0;
            if (this.pHTTPResponse != IntPtr.Zero)
            {
                // An 8-byte pointer means a 64-bit process, so the hpbuio64 export is used.
                if (IntPtr.Size == 8)
                {
                    retVal = HTTPResponse.GetStatusCode64(this.pHTTPResponse);
                }
                else
                    retVal = HTTPResponse.GetStatusCode32(this.pHTTPResponse);
            }
            return retVal;
        }
        /// <summary>
        /// Gets the content type of the response
        /// </summary>
        /// <returns>content type (e.g. images/jpeg)</returns>
        public string GetContentType()
        {
            IntPtr nativeStrPtr = IntPtr.Zero;
            String contentType = String.Empty;
            if (this.pHTTPResponse != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    nativeStrPtr = HTTPResponse.GetContentType64(this.pHTTPResponse);
                }
                else
                    nativeStrPtr = HTTPResponse.GetContentType32(this.pHTTPResponse);
                // PtrToStringUni copies up to the first null character and returns null if the
                // native pointer is zero, so the result can be null rather than empty.
                contentType = Marshal.PtrToStringUni(nativeStrPtr);

            } return contentType;
        }

        /// <summary>
        /// Gets the length of the content in response
        /// </summary>
        /// <returns>Returns length of the content</returns>
        public int GetContentAvailable()
        {
            int retVal = 0;
            if (this.pHTTPResponse != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    retVal = HTTPResponse.GetContentAvailable64(this.pHTTPResponse);
                }
                else
                    retVal = HTTPResponse.GetContentAvailable32(this.pHTTPResponse);
            }
            return retVal;
        }
        /// <summary>
        /// Gets the contents from Http response in string encoded format
        /// </summary>
        /// <returns>Returns contents of the message</returns>
        public String GetContent()
        {
            IntPtr nativeStrPtr = IntPtr.Zero;
            String content = String.Empty;
            if (this.pHTTPResponse != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    nativeStrPtr = HTTPResponse.GetContent64(this.pHTTPResponse);
                }
                else
                    nativeStrPtr = HTTPResponse.GetContent32(this.pHTTPResponse);
                // Errors while reading are written to the console and swallowed, so the caller
                // gets an empty string instead of an exception.
                try
                {
                    // PtrToStringAnsi stops at the first zero byte, so a binary body is cut off at
                    // its first 0x00. GetContentBytes copies the full length instead.
                    content = Marshal.PtrToStringAnsi(nativeStrPtr);
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine(e.Message);
                    Console.Out.WriteLine(e.StackTrace);
                }

            }
            return content;
        }
        /// <summary>
        /// Gets the contents from Http response in binary data format
        /// </summary>
        /// <returns>Returns content with unsigned char array</returns>
        public byte[] GetContentBytes()
        {
            // The array length comes from GetContentAvailable, which is 0 for a zero handle, so
            // that case returns an empty array. For example, 512 available bytes give a 512-byte
            // array.
            byte[] retVal = new byte[this.GetContentAvailable()];
           
            IntPtr nativeStrPtr = IntPtr.Zero;
            if (this.pHTTPResponse != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    nativeStrPtr = HTTPResponse.GetContent64(this.pHTTPResponse);
                }
                else
                    nativeStrPtr = HTTPResponse.GetContent32(this.pHTTPResponse);

                try
                {
                    // Copies exactly GetContentAvailable bytes, read a second time, from the
                    // content pointer. If the copy throws, the exception is logged and the array
                    // is still returned.
                    Marshal.Copy(nativeStrPtr, retVal, 0, this.GetContentAvailable());
                }
                catch (Exception e)
                {
                    Console.Out.WriteLine(e.Message);
                    Console.Out.WriteLine(e.StackTrace);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Disposes the HTTPResponse object
        /// </summary>
        public void Dispose()
        {
            // Only the managed handle is cleared; no native release function is called here.
            this.pHTTPResponse = IntPtr.Zero;
        }
    }
}
