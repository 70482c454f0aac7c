// Replacement for the SubFileSystem library, which is not in this repository: the directory of
// named streams in a SubFile. A stream opened for writing replaces the entry's data when it is
// closed; the SubFile writes the file at its Close when some data changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galvira.SubFileSystem
{
	[Flags]
	public enum SubDirEntryFlags
	{
		None = 0,
		Encrypted = 1
	}

	public class SubDir
	{
		private SubFile m_aSubFile;
		private Dictionary<string, SubDirEntry> m_vaEntries = new Dictionary<string, SubDirEntry>(StringComparer.Ordinal);

		internal SubDir(SubFile aSubFile)
		{
			m_aSubFile = aSubFile;
		}

		public SubDirEntry GetEntry(string sName)
		{
			SubDirEntry aEntry;
			return m_vaEntries.TryGetValue(sName, out aEntry) ? aEntry : null;
		}

		public SubDirEntry CreateEntry(string sName, SubDirEntryFlags wFlags)
		{
			SubDirEntry aEntry = new SubDirEntry(m_aSubFile, wFlags, new byte[0]);
			m_vaEntries[sName] = aEntry;
			m_aSubFile.m_fChanged = true;
			return aEntry;
		}

		public void DeleteEntry(string sName)
		{
			if (m_vaEntries.Remove(sName))
				m_aSubFile.m_fChanged = true;
		}

		internal void Read(BinaryReader aReader)
		{
			int nCount = aReader.ReadInt32();
			for (int n = 0; n < nCount; n++)
			{
				string sName = aReader.ReadString();
				SubDirEntryFlags wFlags = (SubDirEntryFlags)aReader.ReadInt32();
				byte[] vData = aReader.ReadBytes(aReader.ReadInt32());
				m_vaEntries[sName] = new SubDirEntry(m_aSubFile, wFlags, vData);
			}
		}

		internal void Write(BinaryWriter aWriter)
		{
			aWriter.Write(m_vaEntries.Count);
			foreach (KeyValuePair<string, SubDirEntry> aPair in m_vaEntries)
			{
				aWriter.Write(aPair.Key);
				aWriter.Write((int)aPair.Value.m_wFlags);
				aWriter.Write(aPair.Value.m_vData.Length);
				aWriter.Write(aPair.Value.m_vData);
			}
			aWriter.Flush();
		}
	}

	public class SubDirEntry
	{
		private SubFile m_aSubFile;
		internal SubDirEntryFlags m_wFlags;
		internal byte[] m_vData;

		internal SubDirEntry(SubFile aSubFile, SubDirEntryFlags wFlags, byte[] vData)
		{
			m_aSubFile = aSubFile;
			m_wFlags = wFlags;
			m_vData = vData;
		}

		public Stream OpenRead()
		{
			return new MemoryStream(m_vData, false);
		}

		public Stream OpenWrite()
		{
			return new EntryWriteStream(this);
		}

		private void _SetData(byte[] vData)
		{
			if (!vData.SequenceEqual(m_vData))
			{
				m_vData = vData;
				m_aSubFile.m_fChanged = true;
			}
		}

		// Collects what is written and hands it to the entry when closed.
		private class EntryWriteStream : MemoryStream
		{
			private SubDirEntry m_aEntry;

			internal EntryWriteStream(SubDirEntry aEntry)
			{
				m_aEntry = aEntry;
			}

			protected override void Dispose(bool fDisposing)
			{
				if (fDisposing && m_aEntry != null)
				{
					m_aEntry._SetData(ToArray());
					m_aEntry = null;
				}
				base.Dispose(fDisposing);
			}
		}
	}
}
