/*
 * Checks UserConfiguration against a settings file of each test's own: SetUp gives every test a
 * fresh random file name in the temp folder and builds the configuration on it, and TearDown
 * deletes it, so no test sees values another one wrote. File.Delete raises no error when a test
 * never wrote the file.
 */
using System.IO;
using NUnit.Framework;

namespace ELMEVO.Commons.Configuration
{
	[TestFixture]
	public class UserConfigurationTest
	{
		private string file;
		private UserConfiguration userConfig;

		[SetUp]
		public void SetUp()
		{
			file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".config");
			userConfig = new UserConfiguration("testapp", file);
		}

		[TearDown]
		public void TearDown()
		{
			File.Delete(file);
		}

		[Test]
		public void FirstWriteCreatesTheFile()
		{
			// Reading a key that is missing gives the default and must not create the file; only
			// the first write does, and later writes replace the value.
			Assert.AreEqual("none", userConfig.ReadString("key", "none"));
			Assert.IsFalse(File.Exists(file));
			userConfig.WriteSetting("key", "first");
			Assert.IsTrue(File.Exists(file));
			userConfig.WriteSetting("key", "second");
			Assert.AreEqual("second", userConfig.ReadString("key"));
		}

		[Test]
		public void ReadIntFallsBackToTheDefault()
		{
			userConfig.WriteSetting("number", 5);
			userConfig.WriteSetting("text", "five");
			Assert.AreEqual(5, userConfig.ReadInt("number", 7));
			Assert.AreEqual(7, userConfig.ReadInt("missing", 7));
			// The key "text" holds "five", which is no number, so ReadInt gives the default 7
			// here, just as for a key that is missing.
			Assert.AreEqual(7, userConfig.ReadInt("text", 7));
		}

		[Test]
		public void ReadListStopsAtTheFirstGap()
		{
			userConfig.WriteSetting("list-1", "a");
			userConfig.WriteSetting("list-2", "b");
			// list-3 is missing, so the list ends after list-2 and list-4 is never reached.
			userConfig.WriteSetting("list-4", "d");
			Assert.AreEqual(new[] { "a", "b" }, userConfig.ReadList("list"));
		}
	}
}
