/*
 * Checks TITextReader on text it writes to a temporary file, and offers Read and Blocks, which the
 * other tests use to build images and to compare them as strings.
 */
using System;
using System.IO;
using NUnit.Framework;

namespace Memory
{
    [TestFixture]
    public class TITextReaderTest
    {
        /// <summary>
        /// The lower-case "bb" must parse like "AA", and both '#' header lines must be skipped.
        /// </summary>
        public const string Image = "#Typ = PRO\n#HW-ID = 0x1230\n@1000\n01 02 03 04\n05\n@2000\nAA bb\nq\n";

        /// <summary>
        /// Reads text through a temporary file, as TITextReader reads a file.
        /// </summary>
        public static Memory Read(string text)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, text);
                return new TITextReader(path).Read();
            }
            finally
            {
                // The file is deleted even when Read throws, as it does in NoTITextThrows.
                File.Delete(path);
            }
        }

        /// <summary>
        /// The file's image as "offset:bytes" blocks, read without a size limit.
        /// </summary>
        public static string Blocks(Memory memory)
        {
            string result = "";
            MemoryReader reader = new MemoryReader(memory);
            Block block;
            // int.MaxValue lets blocks end only at gaps; each block is written as its offset in
            // hex without padding, a colon, its bytes joined by dashes and a space, for example
            // "2000:AA-BB ".
            while ((block = reader.Read(int.MaxValue)) != null)
                result += block.Offset.ToString("X") + ":" + BitConverter.ToString(block.Read()) + " ";
            return result;
        }

        [Test]
        public void ReadsSectionsAndSkipsHeader()
        {
            Assert.AreEqual("1000:01-02-03-04-05 2000:AA-BB ", Blocks(Read(Image)));
        }

        [Test]
        public void NoTITextThrows()
        {
            // "0G" is no hex byte, and the second text has data before any '@' line; Read must
            // throw on both.
            Assert.Catch(() => Read("@1000\n01 0G\nq\n"));
            Assert.Catch(() => Read("01 02\n@1000\nq\n"));
        }
    }
}
