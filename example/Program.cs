/*
 * Resolves the first argument to an Address by trying an IP address, then a port name, then a
 * queue name, and uses the first one that comes back for three queries: an HTTP GET of the second
 * argument, a read of sysDescr.0 over a MIB connection, and the IEEE 1284 device ID. Each query
 * prints its result or a placeholder. The exit code is 2 for a wrong argument count, 1 when no
 * factory returns an Address, and 0 otherwise, even when single queries fail.
 */
using System;
using UnifiedIODotNET;

namespace UnifiedIODotNET.Example
{
    /// <summary>
    /// Opens a device by IP address, port name or queue name, sends an LEDM GET for a path, reads
    /// sysDescr.0 and the IEEE 1284 device ID. Usage: Example.exe device path
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example.exe <IP address | port name | queue name> <path>");
                return 2;
            }
            // The ?? chain calls the next factory only when the previous one returned null. A name
            // accepted by an earlier factory never reaches a later one.
            Address address = Address.CreateAddressFromIPAddress(args[0])
                ?? Address.CreateAddressFromPortName(args[0])
                ?? Address.CreateAddressFromQueueName(args[0]);
            if (address == null)
            {
                Console.WriteLine("No device answers to {0}.", args[0]);
                return 1;
            }
            // The request and MIB connection are disposed inside this block, so both are released
            // before the Address they came from.
            using (address)
            {
                HTTPRequest request = address.CreateHTTPRequest();
                HTTPResponse response = null;
                // A null request leaves response null, which prints the "no response" line.
                if (request != null)
                {
                    request.SetURI(args[1]);
                    request.SetMethod("GET");
                    response = request.GetResponse();
                }
                if (response != null)
                    Console.WriteLine("HTTP {0} {1}\n{2}", response.GetStatusCode(), response.GetContentType(), response.GetContent());
                else
                    Console.WriteLine("HTTP: no response");
                if (request != null)
                    request.Dispose();

                object sysDescr = null;
                MIBConnection mib = address.CreateMIBConnection();
                if (mib != null)
                {
                    // The boolean result is ignored; "(none)" is printed only if sysDescr is still
                    // null.
                    mib.GetValue("1.3.6.1.2.1.1.1.0", out sysDescr);
                    mib.Dispose();
                }
                Console.WriteLine("sysDescr.0: {0}", sysDescr ?? "(none)");

                string id;
                // Any nonzero return counts as failure and replaces whatever was written to id.
                if (address.GetDeviceAttributes(ioctl.IOCTL_USBPRINT_GET_1284_ID, out id) != 0)
                    id = "(none)";
                Console.WriteLine("IEEE 1284 ID: {0}", id);
            }
            return 0;
        }
    }
}
