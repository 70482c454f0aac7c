// Replacement for the SubFileSystem library, which is not in this repository: a SubFile is one
// password-encrypted file of named streams (AES-256-CBC with keys derived from the password by
// PBKDF2, an HMAC-SHA256 over the file and a check value that tells a wrong password).
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Galvira.Crypto;

namespace Galvira.SubFileSystem
{
	public enum SubFileResult
	{
		Ok = 0,
		None = 0,
		NotSelected,
		FileNotFound,
		FileExists,
		InvalidFile,
		WrongPassword,
		IOError
	}

	public enum SubFileCloseResult
	{
		Unchanged = 0,
		Updated = 1,
		Written = 1,
		Error
	}

	[Flags]
	public enum SubFileSecurityFlags
	{
		None = 0
	}

	public enum SubFileCipher
	{
		PasswordFast = 1
	}

	public class SubFile
	{
		const int ITERATIONS_FAST = 10000;
		static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("SUBF");

		private string m_sFilename;
		private Guid m_gFileGuid;
		private int m_nIterations;
		private byte[] m_vSalt;
		private byte[] m_vKeys;		// 32 bytes AES key, 32 bytes HMAC key, 16 bytes check value
		private SubDir m_aRootDir;
		internal bool m_fChanged;

		public string Filename
		{
			get { return m_sFilename; }
		}

		public Guid FileGuid
		{
			get { return m_gFileGuid; }
		}

		public SubDir RootDir
		{
			get { return m_aRootDir; }
		}

		public SubFileResult Create(string sFilename, int nBlockSize, string sPassword, int nFlags,
			Guid gTypeGuid, SubFileSecurityFlags wSecurityFlags, SubFileCipher nCipher)
		{
			if (File.Exists(sFilename))
				return SubFileResult.FileExists;

			m_sFilename = sFilename;
			m_gFileGuid = Guid.NewGuid();
			m_nIterations = ITERATIONS_FAST;
			m_vSalt = new byte[16];
			CryRandom.FillRandomBytes(m_vSalt, 0, 16);
			m_vKeys = _DeriveKeys(sPassword, m_vSalt, m_nIterations);
			m_aRootDir = new SubDir(this);
			try
			{
				_Write();
			}
			catch (Exception)
			{
				m_aRootDir = null;
				return SubFileResult.IOError;
			}
			m_fChanged = false;
			return SubFileResult.Ok;
		}

		public SubFileResult Select(string sFilename)
		{
			m_sFilename = sFilename;
			return File.Exists(sFilename) ? SubFileResult.Ok : SubFileResult.FileNotFound;
		}

		public SubFileResult Open(string sPassword)
		{
			if (m_sFilename == null)
				return SubFileResult.NotSelected;
			if (!File.Exists(m_sFilename))
				return SubFileResult.FileNotFound;

			byte[] vFile;
			try
			{
				vFile = File.ReadAllBytes(m_sFilename);
			}
			catch (Exception)
			{
				return SubFileResult.IOError;
			}

			try
			{
				BinaryReader aReader = new BinaryReader(new MemoryStream(vFile));
				if (!aReader.ReadBytes(4).SequenceEqual(MAGIC) || aReader.ReadInt32() != 1)
					return SubFileResult.InvalidFile;
				Guid gFileGuid = new Guid(aReader.ReadBytes(16));
				int nIterations = aReader.ReadInt32();
				byte[] vSalt = aReader.ReadBytes(16);
				byte[] vCheck = aReader.ReadBytes(16);
				byte[] vIV = aReader.ReadBytes(16);
				byte[] vCipher = aReader.ReadBytes(aReader.ReadInt32());
				int nMacOffset = (int)aReader.BaseStream.Position;
				byte[] vMac = aReader.ReadBytes(32);
				if (vMac.Length != 32 || nIterations <= 0)
					return SubFileResult.InvalidFile;

				byte[] vKeys = _DeriveKeys(sPassword, vSalt, nIterations);
				if (!vKeys.Skip(64).SequenceEqual(vCheck))
					return SubFileResult.WrongPassword;
				using (HMACSHA256 aHmac = new HMACSHA256(vKeys.Skip(32).Take(32).ToArray()))
				{
					if (!aHmac.ComputeHash(vFile, 0, nMacOffset).SequenceEqual(vMac))
						return SubFileResult.InvalidFile;
				}

				SubDir aRootDir = new SubDir(this);
				using (Aes aAes = Aes.Create())
				using (ICryptoTransform aDecryptor = aAes.CreateDecryptor(vKeys.Take(32).ToArray(), vIV))
				{
					byte[] vPlain = aDecryptor.TransformFinalBlock(vCipher, 0, vCipher.Length);
					aRootDir.Read(new BinaryReader(new MemoryStream(vPlain), Encoding.UTF8));
				}

				m_gFileGuid = gFileGuid;
				m_nIterations = nIterations;
				m_vSalt = vSalt;
				m_vKeys = vKeys;
				m_aRootDir = aRootDir;
				m_fChanged = false;
				return SubFileResult.Ok;
			}
			catch (Exception)
			{
				return SubFileResult.InvalidFile;
			}
		}

		public SubFileCloseResult Close()
		{
			if (m_aRootDir == null)
				return SubFileCloseResult.Unchanged;

			SubFileCloseResult nResult = SubFileCloseResult.Unchanged;
			if (m_fChanged)
			{
				try
				{
					_Write();
					nResult = SubFileCloseResult.Updated;
				}
				catch (Exception)
				{
					nResult = SubFileCloseResult.Error;
				}
			}
			m_aRootDir = null;
			m_vKeys = null;
			m_fChanged = false;
			return nResult;
		}

		private void _Write()
		{
			MemoryStream aPlain = new MemoryStream();
			m_aRootDir.Write(new BinaryWriter(aPlain, Encoding.UTF8));

			byte[] vIV = new byte[16];
			CryRandom.FillRandomBytes(vIV, 0, 16);
			byte[] vCipher;
			using (Aes aAes = Aes.Create())
			using (ICryptoTransform aEncryptor = aAes.CreateEncryptor(m_vKeys.Take(32).ToArray(), vIV))
			{
				vCipher = aEncryptor.TransformFinalBlock(aPlain.GetBuffer(), 0, (int)aPlain.Length);
			}

			MemoryStream aFile = new MemoryStream();
			BinaryWriter aWriter = new BinaryWriter(aFile);
			aWriter.Write(MAGIC);
			aWriter.Write(1);
			aWriter.Write(m_gFileGuid.ToByteArray());
			aWriter.Write(m_nIterations);
			aWriter.Write(m_vSalt);
			aWriter.Write(m_vKeys, 64, 16);
			aWriter.Write(vIV);
			aWriter.Write(vCipher.Length);
			aWriter.Write(vCipher);
			aWriter.Flush();
			using (HMACSHA256 aHmac = new HMACSHA256(m_vKeys.Skip(32).Take(32).ToArray()))
			{
				aWriter.Write(aHmac.ComputeHash(aFile.GetBuffer(), 0, (int)aFile.Length));
			}
			aWriter.Flush();

			File.WriteAllBytes(m_sFilename, aFile.ToArray());
		}

		private static byte[] _DeriveKeys(string sPassword, byte[] vSalt, int nIterations)
		{
			using (Rfc2898DeriveBytes aKdf = new Rfc2898DeriveBytes(
				Encoding.UTF8.GetBytes(sPassword ?? ""), vSalt, nIterations, HashAlgorithmName.SHA256))
			{
				return aKdf.GetBytes(80);
			}
		}
	}
}
