/*
 * Wraps a native HTTP request handle produced by Address and forwards setters and the response
 * call to a native library. It picks the 64-bit or 32-bit entry point by IntPtr.Size. A caller
 * configures the request with the Set methods, covering URI, credentials, method, headers, content
 * type, content and auth scheme, and then calls GetResponse. GetResponse wraps the native response
 * handle in an HTTPResponse or returns null. Most setters do nothing when the handle is zero or a
 * string argument is null, and SetMethod is the only one that reports success. Dispose releases
 * the request handle and clears the stored response handle.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace UnifiedIODotNET
{
    /// <summary>
    /// Holds the request handle it was given and the last response handle that GetResponse
    /// produced.
    /// </summary>
    public class HTTPRequest : IDisposable
    {
        /// <summary>
        /// pHTTPResponse is overwritten by each successful GetResponse call; the returned
        /// HTTPResponse objects keep their own copies.
        /// </summary>
        private IntPtr pHTTPRequest, pHTTPResponse;

        /// <summary>
        /// Each native setter comes as a 32-bit and 64-bit pair bound to one entry point; the
        /// string setters marshal as Unicode.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "SetURI", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetURI32(IntPtr pHTTPRequest, string uri);
        [DllImport("hpbuio64", EntryPoint = "SetURI", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetURI64(IntPtr pHTTPRequest, string uri);
        
        [DllImport("hpbuio32", EntryPoint = "SetUserName", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetUserName32(IntPtr pHTTPRequest, string userName);
        [DllImport("hpbuio64", EntryPoint = "SetUserName", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetUserName64(IntPtr pHTTPRequest, string userName);
        
        [DllImport("hpbuio32", EntryPoint = "SetPassword", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetPassword32(IntPtr pHTTPRequest, string password);
        [DllImport("hpbuio64", EntryPoint = "SetPassword", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetPassword64(IntPtr pHTTPRequest, string password);
        
        [DllImport("hpbuio32", EntryPoint = "SetMethod", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetMethod32(IntPtr pHTTPRequest, string method);
        [DllImport("hpbuio64", EntryPoint = "SetMethod", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetMethod64(IntPtr pHTTPRequest, string method);
        
        [DllImport("hpbuio32", EntryPoint = "SetHeader", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetHeader32(IntPtr pHTTPRequest, string name, string value);
        [DllImport("hpbuio64", EntryPoint = "SetHeader", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetHeader64(IntPtr pHTTPRequest, string name, string value);
        
        [DllImport("hpbuio32", EntryPoint = "SetContentType", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetContentType32(IntPtr pHTTPRequest, string type);
        [DllImport("hpbuio64", EntryPoint = "SetContentType", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetContentType64(IntPtr pHTTPRequest, string type);
        
        /// <summary>
        /// Content goes to native code as raw bytes with an explicit length passed as a 64-bit
        /// long.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "SetContent", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetContent32(IntPtr pHTTPRequest, byte [] buffer, long size);
        [DllImport("hpbuio64", EntryPoint = "SetContent", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetContent64(IntPtr pHTTPRequest, byte[] buffer, long size);
        
        [DllImport("hpbuio64.dll", EntryPoint = "SetAuthScheme", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetAuthScheme64(IntPtr pHTTPRequest, HTTP_Auth_Scheme AuthType);
        [DllImport("hpbuio32.dll", EntryPoint = "SetAuthScheme", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetAuthScheme32(IntPtr pHTTPRequest, HTTP_Auth_Scheme AuthType);

        
        /// <summary>
        /// Writes the response handle through ppResponse and returns a status compared with
        /// Constants.S_OK.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "GetResponse", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetResponse32(IntPtr pHTTPRequest, ref IntPtr ppResponse);
        [DllImport("hpbuio64", EntryPoint = "GetResponse", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetResponse64(IntPtr pHTTPRequest, ref IntPtr ppResponse);
        
        [DllImport("hpbuio32", EntryPoint = "DisposeHTTPRequest", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DisposeHTTPRequest32(IntPtr pHTTPRequest);
        [DllImport("hpbuio64", EntryPoint = "DisposeHTTPRequest", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DisposeHTTPRequest64(IntPtr pHTTPRequest);

        public HTTPRequest()
        {
            this.pHTTPRequest = IntPtr.Zero;
            this.pHTTPResponse = IntPtr.Zero;
        }
        /// <summary>
        /// Stores the handle without checking it. Address passes a handle here only after its
        /// native creation call returned S_OK.
        /// </summary>
        public HTTPRequest(IntPtr pHTTPRequest)
        {
            this.pHTTPRequest = pHTTPRequest;
            this.pHTTPResponse = IntPtr.Zero;
        }

        public void SetURI(string uri)
        {
            if (pHTTPRequest != IntPtr.Zero && uri != null)
            {
                if (IntPtr.Size == 8)
                    SetURI64(this.pHTTPRequest, uri);
                else
                    SetURI32(this.pHTTPRequest, uri);
            }
        }
        public void SetUserName(string userName)
        {
            if (pHTTPRequest != IntPtr.Zero && userName != null)
            {
                if (IntPtr.Size == 8)
                    SetUserName64(this.pHTTPRequest, userName);
                else
                    SetUserName32(this.pHTTPRequest, userName);
            }
        }

        public void SetPassword(string password)
        {
            if (pHTTPRequest != IntPtr.Zero && password != null)
            {
                if (IntPtr.Size == 8)
                    SetPassword64(this.pHTTPRequest, password);
                else
                    SetPassword32(this.pHTTPRequest, password);
            }
        }

        /// <summary>
        /// Returns true only when the handle is set, method is non-null and the native call returns
        /// S_OK. Every other case gives false.
        /// </summary>
        public bool SetMethod(string method)
        {
            bool returnvalue = false;
            if (pHTTPRequest != IntPtr.Zero && method != null)
            {
                if (IntPtr.Size == 8)
                    returnvalue = (SetMethod64(pHTTPRequest, method) == Constants.S_OK);
                else
                    returnvalue = (SetMethod32(pHTTPRequest, method) == Constants.S_OK);
            }
                return returnvalue;
        }
        
        /// <summary>
        /// Both name and value have to be non-null; otherwise the header is dropped without notice.
        /// </summary>
        public void SetHeader(string name, string value)
        {
            if (pHTTPRequest!= IntPtr.Zero && name != null && value != null)
            {
                if (IntPtr.Size == 8)
                    SetHeader64(pHTTPRequest, name, value);
                else
                    SetHeader32(pHTTPRequest, name, value);
            }
        }
        
        public void SetContentType(string type)
        {
            if (pHTTPRequest != IntPtr.Zero && type != null)
            {
                if (IntPtr.Size == 8)
                    SetContentType64(pHTTPRequest, type);
                else
                    SetContentType32(pHTTPRequest, type);
            }
        }
        /// <summary>
        /// The text is encoded as UTF-8, so "é" becomes two bytes and the length sent is the byte
        /// count, not the character count. A null string makes GetBytes throw; the message and
        /// stack trace are printed, and no content is set.
        /// </summary>
        public void SetContent(string buffer)
        {
            try
            {
                SetContent(Encoding.UTF8.GetBytes(buffer));
            }
            catch (Exception e)
            {
                Console.Out.WriteLine(e.Message);
                Console.Out.WriteLine(e.StackTrace);
            }
        }
        /// <summary>
        /// An empty array still reaches native code with length 0. Only a null array or a zero
        /// handle is skipped.
        /// </summary>
        public void SetContent(byte[] buffer)
        {
            if (pHTTPRequest != IntPtr.Zero && buffer != null)
            {
                if (IntPtr.Size == 8)
                    SetContent64(pHTTPRequest, buffer, buffer.Length);
                else
                    SetContent32(pHTTPRequest, buffer, buffer.Length);
            }
        }
        /// <summary>
        /// Only the handle is checked; the enum value is passed through as given.
        /// </summary>
        public void SetAuthScheme(HTTP_Auth_Scheme AuthType)
        {
            if (pHTTPRequest!= IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    SetAuthScheme64(pHTTPRequest, AuthType);
                else
                    SetAuthScheme32(pHTTPRequest, AuthType);
            }
        }

        /// <summary>
        /// Returns null when the handle is zero, because result keeps E_FAIL, or when the native
        /// call fails. On success the response handle also replaces the one stored in
        /// pHTTPResponse.
        /// </summary>
        public HTTPResponse GetResponse()
        {
            int result = Constants.E_FAIL;
            if (pHTTPRequest != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    result = GetResponse64(this.pHTTPRequest, ref this.pHTTPResponse);
                else
                    result = GetResponse32(this.pHTTPRequest, ref this.pHTTPResponse);
            }
            if (result == Constants.S_OK)
                return new HTTPResponse(this.pHTTPResponse);
            return null;
        }
        /// <summary>
        /// Releases only the request handle in native code; the response handle is cleared without
        /// a native call. A repeated call finds the handle zero and makes no native call.
        /// </summary>
        public void Dispose()
        {
            if (pHTTPRequest != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                    DisposeHTTPRequest64(pHTTPRequest);
                else
                    DisposeHTTPRequest32(pHTTPRequest);
            }
            pHTTPRequest = IntPtr.Zero;
            this.pHTTPResponse = IntPtr.Zero;
        }
        
    }
}
