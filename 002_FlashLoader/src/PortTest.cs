using System;
using NUnit.Framework;

namespace FlashLoader
{
    /// <summary>
    /// Port test fixture
    /// </summary>
    [TestFixture]
    public class PortTest
    {
        public PortTest()
        {
        }
        [Test]
        public void EnumPorts()
        {
            // This test only prints the ports it finds; it asserts nothing and passes even when no
            // port is listed.
            Port.PortDesc[] ports = Port.EnumAvailPorts();

            foreach (Port.PortDesc port in ports)
            {
                Console.WriteLine(port.ToString());
            }
        }
    }
}
