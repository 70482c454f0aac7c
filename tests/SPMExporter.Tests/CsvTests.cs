// The ASV form of the CSV classes, in which the wallet keeps its tables and its folder list:
// records written, read back and looked up.
using System.Collections;
using System.IO;
using Galvira.Csv;
using Xunit;

namespace SPMExporter.Tests
{
	public class CsvTests
	{
		const string US = "\u001f";	// value separator
		const string RS = "\u001e";	// record separator

		// The first value of each record in sInput, read into records of one value.
		static string[] ReadAsv(string sInput)
		{
			CsvReader aReader = new CsvReader(new CsvFile() { Asv = true }, new StringReader(sInput));
			ArrayList vsValues = new ArrayList();
			CsvRecord aRecord = new CsvRecord(1);
			while (aReader.ReadRecord(aRecord) > 0)
				vsValues.Add(aRecord[0]);
			return (string[])vsValues.ToArray(typeof(string));
		}

		[Fact]
		public void ReadRecord_Asv_DropsValuesBeyondTheRecord()
		{
			Assert.Equal(new[] { "a" }, ReadAsv("a" + US + "b"));
			Assert.Equal(new[] { "a", "b" }, ReadAsv("a" + US + new string('x', 20000) + RS + "b"));
		}

		[Fact]
		public void WriteRecord_Asv_WritesRecordWithoutValuesAsEmptyRecord()
		{
			StringWriter aText = new StringWriter();
			CsvWriter aWriter = new CsvWriter(new CsvFile() { Asv = true }, aText);
			aWriter.WriteRecord(new CsvRecord(new CsvTable()));
			aWriter.Flush();

			Assert.Equal(RS, aText.ToString());
		}

		[Fact]
		public void IndexOf_RecordNotInTable_IsMinusOne()
		{
			CsvTable aTable = new CsvTable();
			aTable.AddColumn("Name");
			CsvRecords vRecords = aTable.ReadTable(new CsvReader(new CsvFile() { Asv = true }, new StringReader("a" + RS + "b" + RS)));

			Assert.Equal(1, vRecords.IndexOf(vRecords[1]));
			Assert.Equal(-1, vRecords.IndexOf(new CsvRecord(1)));
			Assert.Equal(-1, ((IList)vRecords).IndexOf(new CsvRecord(1)));
		}
	}
}
