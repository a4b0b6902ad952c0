/*
 * Reads a header of '#Key=Value' lines from a text source into hardware, FldId and CodeKeyId
 * numbers plus type, model and version strings, then checks candidate ids against them. Any parse
 * error is swallowed. Because valid is set last, a failed parse leaves it false. When valid is
 * false, or the header says LABOR or has no HW-ID, both HWID checks accept every id.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;

namespace FlashLoader
{
    public class Version
	{
		private UInt16 hwid = 0;
		private byte fldid = 0;
		private byte codekeyid = 0;

		String typ = "";
		String modell = "";
		String version = "";

		private bool valid = false;
		private bool labor = false;

		/// <summary>
		/// Errors opening the file are swallowed, which leaves an invalid Version that accepts any
		/// HWID.
		/// </summary>
		public Version(string filename)
		{
			try
			{
				using (System.IO.StreamReader reader = new System.IO.StreamReader(filename))
					ReadVersion(reader);
			} catch (Exception) { }
		}

		/// <summary>
		/// The reader is not closed here, so the caller keeps ownership of it.
		/// </summary>
		public Version(System.IO.TextReader reader)
		{
			ReadVersion(reader);
		}

		public String Typ
		{
			get { return typ; }
		}

		public String Modell
		{
			get { return modell; }
		}

		public String Ver
		{
			get { return version; }
		}

		public String HWID
		{
			get { return "0x" + hwid.ToString("X"); }
		}

		public UInt16 HWIDnum 
		{
			get 
			{ 
				return hwid; 
			} 
		}

		public bool Valid
        {
			get
			{
				return valid;
			}
		}

		public bool HWIDMatch(string id)
		{
			if (labor) return true;
			if (!valid) return true;

	        // Four characters are read as bare hex, and six as hex after a two-character prefix
	        // such as 0x. Any other length fails.
	        if (id.Length == 4)
	        {
			}
			else if (id.Length == 6)
			{
				id = id.Substring(2);
			}
			else
				return false;

			return HWIDMatch((ushort)int.Parse(id.ToUpper(), NumberStyles.AllowHexSpecifier));
		}

		public bool HWIDMatch(UInt16 id)
		{
			if (labor) return true;
			if (!valid) return true;

			Int32 h = hwid & 0xFFF0;
			Int32 l = hwid & 0x0F;
			Int32 i = id & 0xFFF0;
			// Matches exactly, or when the stored id ends in hex 0 and the top 12 bits agree. For
			// example, stored 0x1230 accepts 0x1235, but stored 0x1235 accepts only itself.
			return ( (id == hwid) || ((h == i) && (l == 0) ) );
		}

		public bool FLDIDMatch(byte id)
		{
			return (id >= fldid);
		}

		public bool CodeKeyIDMatch(byte id)
		{
			return (id == codekeyid);
		}


		private void ReadVersion(System.IO.TextReader reader)
		{
			try
			{
				string line;
				Hashtable hashtable = new Hashtable();

				// Reading stops at the first line without '#'. A duplicate key, or a line that
				// does not split into exactly two tokens, throws and abandons the rest of the
				// parse.
				while ((line = reader.ReadLine()) != null && line.StartsWith("#"))
				{
					string[] tokenized = this.GetTokens(line);

					if (tokenized.Length == 2)
						hashtable.Add(tokenized[0].Substring(1), tokenized[1]);
					else
						throw new Exception();
				}

                string hw_id = hashtable["HW-ID"] as string;

                if (hw_id == "LABOR" || hw_id == null)
                {
					labor = true;
					hwid = 0;
				}
				else
					hwid = (ushort)int.Parse(hw_id.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);


				fldid = (byte)int.Parse((string)hashtable["FldId"]);
				codekeyid = (byte)int.Parse((string)hashtable["CodeKeyId"]);

				typ = (string)hashtable["Typ"];
				modell = (string)hashtable["Modell"];
				version = (string)hashtable["Version"];
				valid = (typ != null && modell != null && version != null);
			}
			catch (Exception)
			{
			}
		}



		public override string ToString()
		{
			return typ + modell + " " + version + " HWID: " + (labor ? "LABOR" : HWID);
		}

		private string[] GetTokens( string s )
		{
			int tokenCount = 0;
			string[] result;

			// Splits on spaces and '=' and drops empty pieces, so '#Typ = X' gives '#Typ' and 'X'.
			foreach ( string token in s.Split(new char[] {' ', '='}) )
			{
				if ( token.Length > 0 )
				{
					tokenCount++;
				}
			}

			result = new string[tokenCount];

			tokenCount = 0;

			foreach ( string token in s.Split(new char[] {' ', '='}) )
			{
				if ( token.Length > 0 )
				{
					result[tokenCount] = token;
					tokenCount++;
				}
			}

			return result;
		}

	}

}
