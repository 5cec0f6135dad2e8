using System;
using UnifiedIODotNET;
using Xunit;

namespace UnifiedIODotNET.Tests
{
    // Runs against the stand-in printer's snmpd on 127.0.0.1 (stubs/snmpd.sh).
    public class MIBTests : IDisposable
    {
        /// <summary>
        /// These are MIB-II system group OIDs; the trailing .0 selects the scalar instance.
        /// </summary>
        private const string SysDescr = "1.3.6.1.2.1.1.1.0", SysObjectID = "1.3.6.1.2.1.1.2.0",
            SysUpTime = "1.3.6.1.2.1.1.3.0", SysContact = "1.3.6.1.2.1.1.4.0";
        private readonly Address address = Address.CreateAddressFromIPAddress("127.0.0.1");
        private readonly MIBConnection mib;

        public MIBTests()
        {
            mib = address.CreateMIBConnection();
        }

        public void Dispose()
        {
            mib.Dispose();
            address.Dispose();
        }

        [Fact]
        public void ReadsAValue()
        {
            object value;
            Assert.True(mib.GetValue(SysDescr, out value));
            Assert.Equal("Stand-in printer USB001 (UnifiedIODotNET stubs)", value);
        }

        [Fact]
        public void ReadsValuesUntilTheFirstMissingOid()
        {
            object[] values;
            Assert.True(mib.GetValues(new[] { SysDescr, SysUpTime }, out values));
            Assert.IsType<string>(values[0]);
            // sysUpTime is TimeTicks and is expected as uint.
            Assert.IsType<uint>(values[1]);

            // When the first OID is missing, the call fails and every slot is null, even the valid
            // sysDescr after it.
            Assert.False(mib.GetValues(new[] { "1.3.6.1.2.1.1.99.0", SysDescr }, out values));
            Assert.Equal(new object[] { null, null }, values);
        }

        [Fact]
        public void ReadsTheNextOidAndItsValue()
        {
            string nextOid;
            object value;
            // The OID after sysDescr is sysObjectID, whose value is an OID string under the
            // enterprises subtree.
            Assert.True(mib.GetNextValue(SysDescr, out nextOid, out value));
            Assert.Equal(SysObjectID, nextOid);
            Assert.StartsWith("1.3.6.1.4.1.", (string)value);

            // A MIBConnection created without an Address must fail.
            Assert.False(new MIBConnection().GetNextValue(SysDescr, out nextOid, out value));
            Assert.Equal(string.Empty, nextOid);
        }

        [Fact]
        public void SetsAWritableValueOnly()
        {
            // A unique contact per run keeps a value left from an earlier run from making the
            // read-back pass.
            string contact = "tests-" + Guid.NewGuid().ToString("N");
            object value;
            Assert.True(mib.SetValue(SysContact, contact));
            Assert.True(mib.GetValue(SysContact, out value));
            Assert.Equal(contact, value);

            // sysDescr is read-only, so the write must be refused.
            Assert.False(mib.SetValue(SysDescr, "not writable"));
        }

        [Fact]
        public void KeepsTheTimeOut()
        {
            mib.SetTimeOut(2500);
            Assert.Equal(2500, mib.GetTimeOut());
        }
    }
}
