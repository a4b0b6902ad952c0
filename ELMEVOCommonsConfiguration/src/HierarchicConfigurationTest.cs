using NUnit.Framework;

namespace ELMEVO.Commons.Configuration
{
	/// <summary>
	/// The user file sits in the settings folder that ConfigurationTestSetUp provides; the
	/// application's values come from App.config.
	/// </summary>
	[TestFixture]
	public class HierarchicConfigurationTest
	{
		[Test]
		public void UserValueFirstThenApplicationValue()
		{
			HierarchicConfiguration config = new HierarchicConfiguration("hierarchic");
			Assert.AreEqual("abc", config.ReadString("teststring"));
			config.WriteSetting("teststring", "user");
			Assert.AreEqual("user", config.ReadString("teststring"));
			Assert.AreEqual(42, config.ReadInt("testint", 0));
			Assert.IsTrue(config.ReadBoolean("testbool", false));
			Assert.AreEqual("user", new UserConfiguration("hierarchic").ReadString("teststring"));
		}
	}
}
