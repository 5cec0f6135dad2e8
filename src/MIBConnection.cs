using System;
using System.Runtime.InteropServices;

namespace UnifiedIODotNET
{
    /// <summary>
    /// class MIBConnection
    /// </summary>
    public class MIBConnection: IDisposable
    {
        /// <summary>
        /// Owned native connection handle; Dispose releases it through the native library and then
        /// zeroes it so a second Dispose does nothing.
        /// </summary>
        private IntPtr pMIBConnection;

        /// <summary>
        /// The 64-bit imports take the VARIANT through a pointer, as Windows x64 passes it anyway;
        /// only the Windows runtime marshals object as a VARIANT. The wrappers fill and read it.
        /// </summary>
        [DllImport("hpbuio32", EntryPoint = "GetValue", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetValue32(IntPtr pMIBConnection, string oid, out object value);

        [DllImport("hpbuio64", EntryPoint = "GetValue", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetValue64(IntPtr pMIBConnection, string oid, IntPtr value);

        [DllImport("hpbuio32", EntryPoint = "GetNextValue", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetNextValue32(IntPtr pMIBConnection, string oid, IntPtr nativeNextOid, int maxLength, out object value);

        [DllImport("hpbuio64", EntryPoint = "GetNextValue", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetNextValue64(IntPtr pMIBConnection, string oid, IntPtr nativeNextOid, int maxLength, IntPtr value);

        [DllImport("hpbuio32", EntryPoint = "SetValue", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetValue32(IntPtr pMIBConnection, string oid, object value);

        [DllImport("hpbuio64", EntryPoint = "SetValue", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetValue64(IntPtr pMIBConnection, string oid, IntPtr value);

        [DllImport("hpbuio32", EntryPoint = "SetTimeOut", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTimeOut32(IntPtr pMIBConnection, int timeOut);

        [DllImport("hpbuio64", EntryPoint = "SetTimeOut", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetTimeOut64(IntPtr pMIBConnection, int timeOut);

        [DllImport("hpbuio32", EntryPoint = "GetTimeOut", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTimeOut32(IntPtr pMIBConnection);

        [DllImport("hpbuio64", EntryPoint = "GetTimeOut", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetTimeOut64(IntPtr pMIBConnection);

        [DllImport("hpbuio32", EntryPoint = "DisposeMIBConnection", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void DisposeMIBConnection32(IntPtr pMIBConnection);

        [DllImport("hpbuio64", EntryPoint = "DisposeMIBConnection", CharSet = CharSet.Unicode,
        CallingConvention = CallingConvention.Cdecl)]
        public static extern void DisposeMIBConnection64(IntPtr pMIBConnection);

        /// <summary>
        /// MIBConnection default constructor
        /// </summary>
        public MIBConnection()
        {
            pMIBConnection = IntPtr.Zero;
        }

        /// <summary>
        /// MIBConnection parameterized constructor
        /// </summary>
        /// <param name="pMIBConnection">unmanaged MIBConnection pointer</param>
        public MIBConnection(IntPtr pMIBConnection)
        {
            this.pMIBConnection = pMIBConnection;
        }

        /// <summary>
        /// GetValue returns the MIB Value for the OID passed
        /// </summary>
        /// <param name="oid">OID to get the value against</param>
        /// <param name="value">OID value in out param</param>
        /// <returns>true if OID is found else false</returns>
        public bool GetValue(string oid, out object value)
        {
            // value is set to null first so the out parameter is always assigned, even when no
            // native call is made.
            bool retVal = false;
            value = null;
            if (this.pMIBConnection != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    IntPtr nativeValue = MIBConnection.AllocVariant(null);
                    if (MIBConnection.GetValue64(this.pMIBConnection, oid, nativeValue) == Constants.S_OK)
                    {
                        retVal = true;
                    }
                    value = MIBConnection.FreeVariant(nativeValue);
                }
                else if (MIBConnection.GetValue32(this.pMIBConnection, oid, out value) == Constants.S_OK)
                {
                    retVal = true;
                }
            }
            // A native S_OK with a null value still counts as not found.
            return (retVal && value != null);
        }

        /// <summary>
        /// GetValues returns the MIB Values for the list of supplied OIDs
        /// </summary>
        /// <param name="oids">string array of OIDs</param>
        /// <param name="values">object array of OID values</param>
        /// <returns>true if OIDs are found else false</returns>
        public bool GetValues(String[] oids, out object[] values)
        {
            bool retVal = false;
            // A null oids array throws here; an empty array returns false with an empty values
            // array.
            int numOids = oids.Length;
            object[] oidValues = new object[numOids];
            if (numOids > 0 && this.pMIBConnection != IntPtr.Zero)
            {
                for (int index = 0; index < numOids; index++)
                {
                    // Stops at the first OID that is missing, so the result is true only if every
                    // OID was found; later entries stay null.
                    if ((retVal = this.GetValue(oids[index], out oidValues[index])) == false)
                        break;
                }
            }
            values = oidValues;
            return retVal;
        }

        /// <summary>
        /// GetNextValue returns the MIB value for the next OID
        /// </summary>
        /// <param name="oid">OID to get the next MIB and its value against</param>
        /// <param name="nextOid">Next OID</param>
        /// <param name="value">Value of the OID specified in oid param</param>
        /// <returns>true if next OID is found else false</returns>
        public bool GetNextValue(string oid, out string nextOid, out object value)
        {
            bool retVal = false;
            value = null;
            nextOid = string.Empty;
            // Buffer of OIDMAXLENGTH UTF-16 characters, e.g. 1408 * 2 = 2816 bytes; it is
            // allocated even when there is no connection and is always freed below.
            IntPtr nativeNextOid = Marshal.AllocHGlobal(Constants.OIDMAXLENGTH * 2);
            Marshal.WriteInt16(nativeNextOid, 0);
            if (this.pMIBConnection != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    IntPtr nativeValue = MIBConnection.AllocVariant(null);
                    // The length passed is in characters, not bytes.
                    if (MIBConnection.GetNextValue64(this.pMIBConnection, oid,nativeNextOid ,Constants.OIDMAXLENGTH, nativeValue) == Constants.S_OK)
                    {
                        retVal = true;
                    }
                    value = MIBConnection.FreeVariant(nativeValue);
                }
                else if (MIBConnection.GetNextValue32(this.pMIBConnection, oid,nativeNextOid, Constants.OIDMAXLENGTH, out value) == Constants.S_OK)
                {
                    retVal = true;
                }
            }           
            // The buffer starts as an empty string, so nextOid is empty unless the native side
            // wrote to it.
            nextOid= Marshal.PtrToStringUni(nativeNextOid);
            Marshal.FreeHGlobal(nativeNextOid);
            nativeNextOid = IntPtr.Zero;
            return (retVal && value != null);
        }
        /// <summary>
        /// SetValue sets the value against the OID specified in oid arg
        /// </summary>
        /// <param name="oid">OID to set the value against</param>
        /// <param name="value">value to be set for the OID</param>
        /// <returns>true if value was successfully set else false</returns>
        public bool SetValue(string oid, object value)
        {
            bool retVal = false;
            if (this.pMIBConnection != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    // Success is only the exact S_OK code; any other native return, including
                    // positive ones, means false.
                    IntPtr nativeValue = MIBConnection.AllocVariant(value);
                    retVal = (MIBConnection.SetValue64(this.pMIBConnection, oid, nativeValue) == Constants.S_OK);
                    MIBConnection.FreeVariant(nativeValue);
                }
                else
                {
                    retVal = (MIBConnection.SetValue32(this.pMIBConnection, oid, value) == Constants.S_OK);
                }
            }
            return retVal;
        }
        /// <summary>
        /// Allocates a VARIANT holding value (VT_EMPTY for null) for the 64-bit imports
        /// </summary>
        private static IntPtr AllocVariant(object value)
        {
            IntPtr nativeValue = Marshal.AllocHGlobal(Constants.VARIANTSIZE);
            Marshal.GetNativeVariantForObject(value, nativeValue);
            return nativeValue;
        }
        /// <summary>
        /// Reads the value of a VARIANT from AllocVariant, then frees it with the BSTR it may hold
        /// </summary>
        private static object FreeVariant(IntPtr nativeValue)
        {
            object value = Marshal.GetObjectForNativeVariant(nativeValue);
            if (Marshal.ReadInt16(nativeValue) == Constants.VT_BSTR)
                Marshal.FreeBSTR(Marshal.ReadIntPtr(nativeValue, 8));
            Marshal.FreeHGlobal(nativeValue);
            return value;
        }
        /// <summary>
        /// Sets the SNMP response time in milliseconds
        /// </summary>
        /// <param name="timeout">timeout is time to wait for SNMP response</param>
        public void SetTimeOut(int timeout)
        {
            if (pMIBConnection != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    MIBConnection.SetTimeOut64(this.pMIBConnection, timeout);
                }
                else
                {
                    MIBConnection.SetTimeOut32(this.pMIBConnection, timeout);
                }
            }
        }
        /// <summary>
        /// Gets the SNMP response time
        /// </summary>
        public int GetTimeOut()
        {
            // Without a connection this reports 0 instead of a real timeout.
            int retVal = 0;
            if (pMIBConnection != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    retVal = MIBConnection.GetTimeOut64(this.pMIBConnection);
                }
                else
                {
                    retVal = MIBConnection.GetTimeOut32(this.pMIBConnection);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Dispose the MIBConnection object together with its native object
        /// </summary>
        public void Dispose()
        {
            // The handle is released only once; zeroing it afterwards makes later calls fall back
            // to their defaults.
            if (pMIBConnection != IntPtr.Zero)
            {
                if (IntPtr.Size == 8)
                {
                    MIBConnection.DisposeMIBConnection64(pMIBConnection);
                }
                else
                {
                    MIBConnection.DisposeMIBConnection32(pMIBConnection);
                }
            }
            this.pMIBConnection = IntPtr.Zero;
        }
    }
}
