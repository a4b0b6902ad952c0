/*
 * Checks what Version takes from a file's '#' header lines, read here from a StringReader: the
 * text it shows, whether the header is valid, and how a detector's hardware id, FldId and code key
 * id are matched against it.
 */
using System.IO;
using NUnit.Framework;

namespace FlashLoader
{
    [TestFixture]
    public class VersionTest
    {
        /// <summary>
        /// A complete header; the tests remove or replace single lines of it to get the other
        /// cases.
        /// </summary>
        private const string Header = "#Typ = PRO\n#Modell = E\n#Version = 1.2\n#HW-ID = 0x1230\n#FldId = 2\n#CodeKeyId = 5\n@1000\n";

        private static Version Read(string text)
        {
            return new Version(new StringReader(text));
        }

        [Test]
        public void ReadsHeader()
        {
            Version version = Read(Header);
            Assert.IsTrue(version.Valid);
            // The shown text joins Typ and Modell, then the version, then the HW-ID exactly as
            // written in the file.
            Assert.AreEqual("PROE 1.2 HWID: 0x1230", version.ToString());
            Assert.AreEqual(0x1230, version.HWIDnum);
        }

        [Test]
        public void InvalidOrLaborHeaderMatchesAnyHwid()
        {
            Version missingTyp = Read(Header.Replace("#Typ = PRO\n", ""));
            Assert.IsFalse(missingTyp.Valid);
            // A header without Typ is not valid and then matches any hardware id.
            Assert.IsTrue(missingTyp.HWIDMatch((ushort)0x9999));
            Version malformed = Read(Header.Replace("#Typ = PRO", "#Typ = PRO X"));
            Assert.IsFalse(malformed.Valid);
            // "LABOR" in place of a number keeps the header valid and makes it match any hardware
            // id.
            Version labor = Read(Header.Replace("0x1230", "LABOR"));
            Assert.IsTrue(labor.Valid);
            Assert.AreEqual("PROE 1.2 HWID: LABOR", labor.ToString());
            Assert.IsTrue(labor.HWIDMatch((ushort)0x9999));
        }

        [Test]
        public void HwidMatchesFamilyOnlyForZeroNibble()
        {
            Version family = Read(Header);
            // A file id ending in 0, such as 0x1230, matches any id that differs only in the last
            // hex digit, like 0x1235, but not 0x1240.
            Assert.IsTrue(family.HWIDMatch((ushort)0x1230));
            Assert.IsTrue(family.HWIDMatch((ushort)0x1235));
            Assert.IsFalse(family.HWIDMatch((ushort)0x1240));
            // A file id with a nonzero last digit, such as 0x1235, matches only itself.
            Version exact = Read(Header.Replace("0x1230", "0x1235"));
            Assert.IsTrue(exact.HWIDMatch((ushort)0x1235));
            Assert.IsFalse(exact.HWIDMatch((ushort)0x1236));
        }

        [Test]
        public void HwidStringTakesFourDigitsOrSixWithPrefix()
        {
            Version version = Read(Header);
            // The string form takes four hex digits, with or without "0x"; three digits never
            // match.
            Assert.IsTrue(version.HWIDMatch("1235"));
            Assert.IsTrue(version.HWIDMatch("0x1235"));
            Assert.IsFalse(version.HWIDMatch("0x1240"));
            Assert.IsFalse(version.HWIDMatch("123"));
        }

        [Test]
        public void FldIdAtLeastAndCodeKeyExact()
        {
            Version version = Read(Header);
            // The header's FldId is 2, so a detector's FldId of 2 or more matches and 1 does not,
            // while the code key id must equal 5 exactly.
            Assert.IsTrue(version.FLDIDMatch(2));
            Assert.IsTrue(version.FLDIDMatch(3));
            Assert.IsFalse(version.FLDIDMatch(1));
            Assert.IsTrue(version.CodeKeyIDMatch(5));
            Assert.IsFalse(version.CodeKeyIDMatch(6));
        }
    }
}
