/*
 * Verifies a set of files against a stored hash. The HASH file in the base path holds a Base64
 * hash on its first line, followed by one relative file name per line. Verify reads that list,
 * hashes SALT and then each file's bytes in listed order, and compares the Base64 result with the
 * first line. WriteHash produces the same format from the files added with AddFile.
 */
using System;
using System.IO;
using System.Collections;

using Galvira.Util;

namespace Galvira.AppBase
{
	internal class AppVerify
	{
		//
		// Static data
		//

		private const string	HASHFILE = "HASH";
		private static byte[]	SALT = new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

		//
		// Instance data
		//

		private string		m_sBasePath;
		private ArrayList	m_vFiles;

		//
		// Static methods
		//

		public static bool Verify(string sBasePath)
		{
			// The static form starts with an empty list, so only the names listed in the HASH file
			// are hashed.
			AppVerify	aVerifier = new AppVerify(sBasePath);
			return aVerifier.Verify();
		}

		//
		// Constructor
		//

		public AppVerify(string sBasePath)
		{
			m_sBasePath = sBasePath;
			m_vFiles = new ArrayList();
		}

		//
		// Add one file to list
		//

		public void AddFile(string sFileName)
		{
			m_vFiles.Add(sFileName);
		}

		//
		// Perform verify action
		//

		public bool Verify() 
		{
			string		sHashName = Path.Combine(m_sBasePath, HASHFILE);
			string		sFileHash = null;

			// A missing HASH file makes File.OpenText throw; the exception is not caught here.
			using (TextReader aReader = File.OpenText(sHashName))
			{
				sFileHash = aReader.ReadLine();

				for (;;)
				{
					string	sLine = aReader.ReadLine();

					if (sLine == null)
					{
						break;
					}
					
					// A blank line ends the list; any names after it are ignored.
					if (sLine == "")
					{
						break;
					}

					// Names are appended after any added earlier with AddFile, so those earlier
					// files are hashed first.
					m_vFiles.Add(sLine);
				}
			}

			string	sComputedHash = _ComputeHash();

			// An exact string comparison, so any change to a listed file, or to the order of the
			// list, makes verification fail.
			return (sFileHash == sComputedHash);
		}

		//
		// Write HASH file to BasePath
		//

		public void WriteHash()
		{
			string	sHash = _ComputeHash();
			string	sHashName = Path.Combine(m_sBasePath, HASHFILE);

			using (TextWriter aWriter = File.CreateText(sHashName))
			{
				aWriter.WriteLine(sHash);

				foreach (string sFile in m_vFiles)
				{
					aWriter.WriteLine(sFile);
				}
			}
		}

		//
		// Implementation
		//

		private string _ComputeHash()
		{
			Hash			aHash = new Hash();

			aHash.HashCore(SALT);

			foreach (string sFile in m_vFiles)
			{
				// A listed file that does not exist makes File.ReadAllBytes throw.
				byte[]	vbData = File.ReadAllBytes(Path.Combine(m_sBasePath, sFile));

				aHash.HashCore(vbData);
			}

			byte[]	vbHashCode = aHash.HashFinal();

			return Convert.ToBase64String(vbHashCode, 0, vbHashCode.Length);
		}
	}
}
