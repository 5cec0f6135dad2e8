namespace UnifiedIODotNET
{
    /// <summary>
    /// class Constants
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Maximum OID length in characters, used to size the next-OID buffer.
        /// </summary>
        public const int OIDMAXLENGTH = 1408;
        public const int PORTMAXLENGTH = 260;
        /// <summary>
        /// Native calls report success as 0 and failure as negative codes.
        /// </summary>
        public const int S_OK = 0;
        public const int E_FAIL = -1;
        public const int INVALIDARG = -2;
        public const int ZERO = 0;
        /// <summary>
        /// Size of a VARIANT in a 64-bit process, and its type tag for a BSTR.
        /// </summary>
        public const int VARIANTSIZE = 24;
        public const short VT_BSTR = 8;
    }

    public enum HTTP_Auth_Scheme
    {
        HTTP_Auth_None = 0, 
        HTTP_Auth_Basic = 1,
        HTTP_Auth_Digest_NoQop = 2,
        HTTP_Auth_Digest_QopAuth = 3,
        HTTP_Auth_Digest_QopAuthInt = 4,
        HTTP_Auth_Bearer = 5
    };

    /// <summary>
    /// enum StreamType
    /// </summary>
    public enum StreamType
    {
        LaserFax = 0,
        Fax = 1,
        Scan = 2,
        /// <summary>
        /// Network stream types take their values from the port they use, while the first three are
        /// plain indices.
        /// </summary>
        HTTP = 80,
        HTTPS = 443,
        IPP = 631,
        WS = 7627,
        LEDM = 8080,
        Print = 9100
    }

    public enum DescriptorType : byte
    {
        /// <summary>
        /// Later members count up from 1, so their order sets their values 2 through 5.
        /// </summary>
        USB_DEVICE_DESCRIPTOR_TYPE = 0x01,
        USB_CONFIGURATION_DESCRIPTOR_TYPE,
        USB_STRING_DESCRIPTOR_TYPE,
        USB_INTERFACE_DESCRIPTOR_TYPE,
        USB_ENDPOINT_DESCRIPTOR_TYPE

    };
}
