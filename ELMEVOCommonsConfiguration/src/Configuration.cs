/*
 * Reads and writes string-keyed settings; typed reads parse the string that a string read returns.
 * The abstract base makes string reads, writes and removals throw NotSupportedException unless a
 * subclass overrides them, and its default-taking overloads turn any other failure into the
 * default. ApplicationConfiguration reads the application's appSettings, and UserConfiguration
 * keeps add elements in an XML file with an appSettings section. HierarchicConfiguration reads the
 * user file first and falls back to the application settings, while it writes only to the user
 * file. Lists are stored as numbered keys key-1, key-2 and so on.
 */
using System;
using System.Xml;
using System.Configuration;
using System.IO;
using NUnit.Framework;


namespace ELMEVO.Commons.Configuration
{
	public abstract class Configuration
	{
		public Configuration()
		{
		}

		/// <summary>
		/// Every typed read that a subclass does not override goes through this method, so
		/// overriding only this one gives a subclass all the typed reads.
		/// </summary>
		public virtual string ReadString(string key)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns defaultValue when the read fails for any reason except NotSupportedException,
		/// for example when ApplicationConfiguration throws InvalidOperationException for a missing
		/// key.
		/// </summary>
		public string ReadString(string key, string defaultValue)
		{
			string value = defaultValue;
			try
			{
				value = ReadString(key);
			}
			catch (NotSupportedException)
			{
				// Rethrown so that a configuration that cannot read at all is not mistaken for a
				// missing key.
				throw;
			}
			catch
			{
			}
			return value;
		}

		public virtual double ReadDouble(string key)
		{
			// double.Parse uses the current culture, so "1.5" can fail where the comma is the
			// decimal separator, and the defaulted overload then returns its default.
			return (double.Parse(ReadString(key))); 
		}

		public double ReadDouble(string key, double defaultValue)
		{
			double result = defaultValue;
			try
			{
				// Virtual dispatch, so a subclass override of ReadDouble is what this calls.
				result = ReadDouble(key);	
			}
			catch (NotSupportedException)
			{
				throw;
			}
			catch (Exception)
			{
			}
			return result;
		}

		public virtual int ReadInt(string key)
		{
			// Text that is not an integer throws FormatException, and a value outside the int
			// range throws OverflowException; both become the default in the overload below.
			return(int.Parse(ReadString(key)));
		}

		public int ReadInt(string key, int defaultValue)
		{			
			int result = defaultValue;
			try
			{
				result = ReadInt(key);
			}
			catch (NotSupportedException)
			{
				throw;
			}
			catch (Exception)
			{
			}
			return result;
		}

		public virtual bool ReadBoolean(string key)
		{
			// bool.Parse accepts "True" or "false" in any letter case, and nothing else.
			return(bool.Parse(ReadString(key)));
		}

		public bool ReadBoolean(string key, bool defaultValue)
		{
			bool result = defaultValue;
			try
			{
				result = ReadBoolean(key);
			}
			catch (NotSupportedException)
			{
				throw;
			}
			catch (Exception)
			{
			}
			return result;
		}

		public virtual void WriteSetting(string key, string value)
		{
			throw new NotSupportedException();
		}

		public virtual void WriteSetting(string key, int value)
		{
			// int.ToString uses the current culture, which ReadInt's int.Parse reads back.
			WriteSetting(key, value.ToString());
		}

		public virtual void WriteSetting(string key, bool value)
		{
			// bool.ToString gives "True" or "False", which ReadBoolean reads back.
			WriteSetting(key, value.ToString());
		}

		/// <summary>
		/// Reads key-1, key-2 and so on up to the first one that fails. With servers-1 and
		/// servers-2 present and servers-3 absent, it returns two items, and a gap at servers-2
		/// hides servers-3 and later ones.
		/// </summary>
		public string[] ReadList(string key)
		{
			System.Collections.ArrayList values = new System.Collections.ArrayList();

			string value;
			int propsuffix = 1;
			// The null default is the stop signal, so any failed read ends the list, while
			// NotSupportedException still propagates.
			while((value = this.ReadString(key + "-" + propsuffix.ToString(), null)) != null)
			{
				values.Add(value);
				propsuffix++;
			}

			return (string[])values.ToArray(typeof(string));
		}

		public virtual void RemoveSetting(string key)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Removes key-1, key-2 and so on until RemoveSetting throws. ApplicationConfiguration,
		/// UserConfiguration and HierarchicConfiguration do not override RemoveSetting, so on them
		/// the first call throws and nothing is removed.
		/// </summary>
		public void RemoveList(string key)
		{
			int propsuffix = 1;
			bool removed = false;
			do
			{
				try
				{
					this.RemoveSetting(key + "-" + propsuffix.ToString());
					removed = true;
					propsuffix++;
				}
				catch
				{
					// Any exception, NotSupportedException included, ends the loop silently,
					// unlike the defaulted reads.
					removed = false;
				}
			}		
			while(removed);
		}

	}

	/// <summary>
	/// Read-only: the write methods are inherited and throw NotSupportedException.
	/// </summary>
	public class ApplicationConfiguration : Configuration
	{
		public ApplicationConfiguration()
        : base()
		{
		}

		public override bool ReadBoolean(string key)
		{
			// This bypasses ReadString, so a missing key hands null to bool.Parse, which throws
			// ArgumentNullException rather than InvalidOperationException; the defaulted overload
			// still returns its default. ReadDouble is not overridden and goes through ReadString.
			return bool.Parse(ConfigurationSettings.AppSettings[key]);
		}

		public override int ReadInt(string key)
		{
			return(int.Parse(ConfigurationSettings.AppSettings[key]));
		}

		public override string ReadString(string key)
		{
			string readValue = ConfigurationSettings.AppSettings[key];
			// A null lookup means the key is absent, and it is turned into an exception so that
			// the defaulted reads return their default.
			if (readValue == null)
			{
				throw new InvalidOperationException("key (" + key + ") not found in appSettings");
			}
			return readValue;
		}
	}

	/// <summary>
	/// The tests print exceptions instead of asserting, so a test fails only on an exception that
	/// no catch block handles.
	/// </summary>
	[TestFixture]
	public class ConfigurationTest
	{
		[Test]
		public void TestApplicationConfigurationRead()
		{
			ApplicationConfiguration appConfig = new ApplicationConfiguration();
			try
			{
				appConfig.ReadBoolean("testbool");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				appConfig.ReadInt("testint");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
                appConfig.ReadString("teststring");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

		}

		[Test]
		public void TestApplicationConfigurationReadDefault()
		{
			ApplicationConfiguration appConfig = new ApplicationConfiguration();
			try
			{
				appConfig.ReadBoolean("testbool", true);
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				appConfig.ReadInt("testint", 3);
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				appConfig.ReadString("teststring", "abc");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

		}

		[Test]
		public void TestApplicationConfigurationWrite()
		{
			ApplicationConfiguration appConfig = new ApplicationConfiguration();
			try
			{
				// ApplicationConfiguration cannot write, so each call here lands in the
				// NotSupportedException branch.
				appConfig.WriteSetting("testboolean", true);
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				appConfig.WriteSetting("teststring", "mystring");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				appConfig.WriteSetting("testint", 123);
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		[Test]
		public void TestUserConfigurationRead()
		{
			// Uses the default per-user file; if it does not exist, each read prints the "No
			// configuration file found." message.
			UserConfiguration userConfig = new UserConfiguration("testapp");
			try
			{
				userConfig.ReadBoolean("testbool");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				userConfig.ReadInt("testint");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try {
				userConfig.ReadString("teststring");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			
		}

		[Test]
		public void TestUserConfigurationReadDefault()
		{
			UserConfiguration userConfig = new UserConfiguration("testapp");
			try
			{
				userConfig.ReadBoolean("testbool", true);
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				userConfig.ReadInt("testint", 3);
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try {
				userConfig.ReadString("teststring", "abc");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}

		}

		[Test]
		public void TestUserConfigurationWrite()
		{
			// These writes create or change the real file under ApplicationData, so the test
			// leaves files on disk.
			UserConfiguration userConfig = new UserConfiguration("testapp");
			try
			{
				userConfig.WriteSetting("testboolean", true);
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				userConfig.WriteSetting("teststring", "mystring");
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			try
			{
				userConfig.WriteSetting("testint", 123);
			}
			catch (NotSupportedException nse)
			{
				Console.WriteLine(nse.ToString());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}
	}

	public class HierarchicConfiguration : Configuration
	{
		private ApplicationConfiguration appConfig;
		private UserConfiguration userConfig;

		public HierarchicConfiguration(string appName)
			: base()
		{
			appConfig = new ApplicationConfiguration();
			try
			{
				// The application setting User-Config-File chooses the user file; if it is
				// missing, ReadString throws and the default per-user path is used.
				userConfig = new UserConfiguration(appName, appConfig.ReadString("User-Config-File"));
			}
			catch
			{
				userConfig = new UserConfiguration(appName);
			}
		}

		/// <summary>
		/// Any user-side failure, such as a missing file, section or key, falls back to the
		/// application settings, and a failure there propagates. The inherited ReadDouble, ReadInt
		/// and ReadBoolean call this method, so they get the same fallback.
		/// </summary>
		public override string ReadString(string key)
		{
			try
			{
				return userConfig.ReadString(key);
			}
			catch
			{
				return appConfig.ReadString(key);
			}
		}

		public override void WriteSetting(string key, string value)
		{
			// Because writes go only to the user file, a written key shadows the application value
			// on later reads.
			userConfig.WriteSetting(key, value);
		}

	}

	/// <summary>
	/// There is no caching: each read loads the file again, and each write loads, changes and saves
	/// the whole file.
	/// </summary>
	public class UserConfiguration : Configuration
	{
		private string appName;
		/// <summary>
		/// True selects the computed per-user path, and false selects userConfigFilename.
		/// </summary>
		private bool defaultDir;
		private string userConfigFilename;

		public UserConfiguration(string appName)
			: base()
		{
			this.appName = appName;
			defaultDir = true;
		}

		public UserConfiguration(string appName, string userConfigFilename)
			: base()
		{
			this.appName = appName;
			this.userConfigFilename = userConfigFilename;
			defaultDir = false;
		}

		public override string ReadString(string key)
		{
			XmlDocument doc = loadConfigDocument();
			XmlElement element = GetElement(key, doc);
			if (element == null)
			{
				throw new InvalidOperationException("key (" + key + ") not found in appSettings");
			}
			// GetAttribute returns an empty string when the value attribute is missing, so such an
			// entry reads as "".
			return element.GetAttribute("value");
		}

		private XmlNode GetAppsettingsNode(XmlDocument doc)
		{
			// "//appSettings" matches the first appSettings element anywhere in the document, not
			// only under configuration.
			XmlNode el = doc.SelectSingleNode("//appSettings");
			if (el == null)
			{
				throw new InvalidOperationException("appSettings section not found in config file.");
			}
			return el;
		}

		private XmlElement GetElement(string key, XmlDocument doc)
		{
			// Only the add elements of the appSettings node are searched; the first match in
			// document order wins.
			foreach (XmlNode node in GetAppsettingsNode(doc).SelectNodes("add"))
			{
				XmlElement element = node as XmlElement;
				if (element != null && element.HasAttribute("key") && element.GetAttribute("key") == key)
				{
					return element;
				}
			}
			return null;
		}

		public override void WriteSetting(string key, string value)
		{
			XmlDocument doc;
			try
			{
				doc = loadConfigDocument();
			}
			catch (FileNotFoundException)
			{
				// Only a missing file starts a new document; malformed XML or a missing directory
				// for a given path propagates.
				doc = createConfigDocument();
			}
			XmlElement element = GetElement(key, doc);

			if (element != null)
			{
				// The first matching element is updated in place, so key order is kept and any
				// later duplicates are left unchanged.
				element.SetAttribute("value", value);
			}
			else
			{
				element = doc.CreateElement("add");
				element.SetAttribute("key", key);
				element.SetAttribute("value", value);
				// A loaded file without an appSettings section makes the write throw here, before
				// anything is saved.
				GetAppsettingsNode(doc).AppendChild(element);
			}
			doc.Save(getConfigFilePath());
		}

		private XmlDocument loadConfigDocument()
		{
			XmlDocument doc = null;
			try
			{
				doc = new XmlDocument();
				// With no resolver, external DTDs and entities in the file are not fetched.
				doc.XmlResolver = null;
				doc.Load(getConfigFilePath());
				return doc;
			}
			catch (FileNotFoundException e)
			{
				// WriteSetting relies on this exception type to decide to create a new document.
				throw new FileNotFoundException("No configuration file found.", e.FileName);
			}
		}

		private XmlDocument createConfigDocument()
		{
			XmlDocument doc = new XmlDocument();
			// The skeleton contains an empty appSettings element, so GetAppsettingsNode succeeds
			// on a new file.
			doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<configuration>\r\n\t<appSettings></appSettings>\r\n</configuration>\r\n");
			return doc;
		}

		/// <summary>
		/// The default path has the form
		/// ApplicationData\ELMEVO\&lt;appName&gt;\&lt;appName&gt;.config; the folder is created
		/// on demand, even for reads.
		/// </summary>
		private string getConfigFilePath()
		{
			if (defaultDir)
			{
				string userDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				// The backslash in the literal makes this a single nested path only where
				// backslash is the directory separator.
				userDir = Path.Combine(userDir, @"ELMEVO\" + appName);
				if (!Directory.Exists(userDir))
				{
					Directory.CreateDirectory(userDir);
				}
				return Path.Combine(userDir, appName + ".config");
			}
			else
			{
				// Used as given, without creating directories, and a relative path resolves
				// against the current directory.
				return userConfigFilename;
			}

		}

	}
}
