using System;
using System.IO;
using NUnit.Framework;

namespace ELMEVO.Commons.Configuration
{
	/// <summary>
	/// Points the per-user settings folder (ApplicationData, which Mono takes from
	/// XDG_CONFIG_HOME) at a folder of the test run's own, so that no fixture writes into the
	/// real user's settings.
	/// </summary>
	[SetUpFixture]
	public class ConfigurationTestSetUp
	{
		private string previous;
		private string folder;

		[OneTimeSetUp]
		public void SetUp()
		{
			previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
			folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
		}

		[OneTimeTearDown]
		public void TearDown()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
			Directory.Delete(folder, true);
		}
	}
}
