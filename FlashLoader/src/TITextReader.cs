using System;
using System.Globalization;
using System.IO;

namespace Memory
{
    /// <summary>
    /// Reads a TI-Text file: "@hhhh" sets the address, lines of hex bytes follow, "q" ends the
    /// file. Header lines starting with '#' are skipped.
    /// </summary>
    public class TITextReader
    {
        private string filename;

        public TITextReader(string filename)
        {
            this.filename = filename;
        }

        /// <summary>
        /// Throws FormatException on anything that is not TI-Text.
        /// </summary>
        public Memory Read()
        {
            Memory memory = new Memory();
            int address = -1;

            using (StreamReader reader = new StreamReader(filename))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    if (line == "q")
                        break;
                    if (line.StartsWith("@"))
                    {
                        address = int.Parse(line.Substring(1), NumberStyles.AllowHexSpecifier);
                        continue;
                    }
                    if (address < 0)
                        throw new FormatException("Data before the first address");
                    foreach (string token in line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        memory[address++] = byte.Parse(token, NumberStyles.AllowHexSpecifier);
                    }
                }
            }
            return memory;
        }
    }
}
