/*
 * Checks that a FlashLoaderFrame survives the trip through its bytes and that its data fields are
 * laid out most significant byte first, from byte 4 of GetBytes on.
 */
using System;
using NUnit.Framework;

namespace FlashLoader
{
    [TestFixture]
    public class FrameTest
    {
        private static byte[] Slice(byte[] bytes, int start, int length)
        {
            byte[] result = new byte[length];
            Array.Copy(bytes, start, result, 0, length);
            return result;
        }

        [Test]
        public void ReplyParsesOnlyWithItsChecksum()
        {
            FlashLoaderFrame frame = new FlashLoaderFrame(3, FlashLoaderFrame.CMD_CHECKFRAMES);
            frame.AddData((ushort)0x1234);
            byte[] raw = frame.GetBytes();
            FlashLoaderFrame reply = new FlashLoaderFrame(raw, raw.Length);
            Assert.AreEqual(3, reply.Address);
            Assert.AreEqual(new byte[] { 0x12, 0x34 }, new byte[] { reply[0], reply[1] });
            // A reply one byte short must be rejected; Assert.Throws<Exception> passes only for an
            // exception of exactly that type.
            Assert.Throws<Exception>(() => new FlashLoaderFrame(raw, raw.Length - 1));
            // Flipping the lowest bit of byte 4, the first data byte, must make the frame fail its
            // checksum.
            raw[4] ^= 1;
            Assert.Throws<Exception>(() => new FlashLoaderFrame(raw, raw.Length));
        }

        [Test]
        public void OffsetsTakeThreeBytesHighFirst()
        {
            FlashLoaderFrame frame = new FlashLoaderFrame(0, FlashLoaderFrame.CMD_SENDDATA);
            frame.AddData((ulong)0x1234);
            frame.AddData((ulong)0x12345);
            // Each ulong takes three bytes: 0x1234 gives 00 12 34 and 0x12345 gives 01 23 45.
            Assert.AreEqual(new byte[] { 0, 0x12, 0x34, 0x01, 0x23, 0x45 }, Slice(frame.GetBytes(), 4, 6));
        }
    }
}
