/*
 * NUnit tests for port enumeration. One prints every port that Port.EnumAvailPorts reports. The
 * other sets ASIMCOMM_PORTS to "1,3", then expects exactly COM1 and COM3 to be listed and opening
 * port 2 to throw an IOException.
 */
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
            Port.PortDesc[] ports = Port.EnumAvailPorts();

            foreach (Port.PortDesc port in ports)
            {
                Console.WriteLine(port.ToString());
            }
        }

        [Test]
        public void PortsComeFromTheDriver()
        {
            Environment.SetEnvironmentVariable("ASIMCOMM_PORTS", "1,3");
            try
            {
                Port.PortDesc[] ports = Port.EnumAvailPorts();
                Assert.AreEqual(new[] { "COM1", "COM3" }, Array.ConvertAll(ports, p => p.ToString()));
                Assert.Throws<System.IO.IOException>(() => new Port(2));
            }
            finally
            {
                // Clearing the variable in finally keeps the "1,3" setting from reaching later
                // tests, even when an assertion fails.
                Environment.SetEnvironmentVariable("ASIMCOMM_PORTS", null);
            }
        }
    }
}
