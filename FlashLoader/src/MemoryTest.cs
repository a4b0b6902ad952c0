/*
 * Checks how MemoryReader cuts an image into blocks and how ExcludeRange drops addresses, both on
 * the image that TITextReaderTest provides.
 */
using NUnit.Framework;

namespace Memory
{
    [TestFixture]
    public class MemoryTest
    {
        [Test]
        public void ReadSplitsAtMaxAndAtGaps()
        {
            MemoryReader reader = new MemoryReader(TITextReaderTest.Read(TITextReaderTest.Image));
            // Image holds 01 to 05 at 0x1000 to 0x1004 and AA BB at 0x2000: with max 3 the first
            // block stops after 3 bytes, the second at the gap after 0x1004, the third is the
            // 0x2000 run, and then Read returns null.
            Block block = reader.Read(3);
            Assert.AreEqual(0x1000, block.Offset);
            Assert.AreEqual(new byte[] { 1, 2, 3 }, block.Read());
            block = reader.Read(3);
            Assert.AreEqual(0x1003, block.Offset);
            Assert.AreEqual(new byte[] { 4, 5 }, block.Read());
            block = reader.Read(3);
            Assert.AreEqual(0x2000, block.Offset);
            Assert.AreEqual(new byte[] { 0xAA, 0xBB }, block.Read());
            Assert.IsNull(reader.Read(3));
        }

        [Test]
        public void ExcludeRangeDropsBothEnds()
        {
            Memory memory = TITextReaderTest.Read(TITextReaderTest.Image);
            // 0x1001 to 0x1003, both ends included, removes 02, 03 and 04, so 01 and 05 become
            // separate blocks.
            memory.ExcludeRange(0x1001, 0x1003);
            Assert.AreEqual("1000:01 1004:05 2000:AA-BB ", TITextReaderTest.Blocks(memory));
        }
    }
}
