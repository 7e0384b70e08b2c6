using System;
using System.Text.RegularExpressions;
using NUnit.Framework;
using loginManagerUtils;

namespace Security.Tests
{
    public class MiscUtilsTests
    {
        [Test]
        public void StringHashIsUppercaseSha256AndEmptyForNullOrEmpty()
        {
            Assert.AreEqual("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", MiscUtils.GetStringHash("abc"));
            Assert.AreEqual("", MiscUtils.GetStringHash(""));
            Assert.AreEqual("", MiscUtils.GetStringHash(null));
        }

        [Test]
        public void MacAddressIsFirstNonEmptyAdapterAddress()
        {
            string mac = MiscUtils.GetMACAddress();
            Assert.That(mac, Does.Match("^([0-9A-F]{12})?$"));
        }

        [Test]
        public void UniqueNameIsEightCharactersFromMachineUserAndPadding()
        {
            string name = MiscUtils.GetUniqueName();
            Assert.AreEqual(8, name.Length);
            string expected = (Environment.MachineName.ToUpper() + (Environment.MachineName.Length < 8 ? Environment.UserName.ToUpper() : "") + "ROSIDSOWKL").Substring(0, 8);
            Assert.AreEqual(expected, name);
        }
    }
}
