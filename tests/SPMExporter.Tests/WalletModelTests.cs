// The wallet model's schemas: a user schema saved to its file and loaded again.
using System.IO;
using Galvira.SubWallet.Model;
using Xunit;

namespace SPMExporter.Tests
{
	public class WalletModelTests
	{
		[Fact]
		public void Schema_SavedAndLoaded_KeepsLengthsAndChoiceFieldWithoutChoices()
		{
			WalletSchema aSchema = new WalletSchema() { Name = "Logins" };
			aSchema.Fields.Add(new WalletSchemaField() { ColName = "Key", Caption = "Key", Type = WalletFieldType.Token, MinLength = 4, MaxLength = 64 });
			aSchema.Fields.Add(new WalletSchemaField() { ColName = "Kind", Caption = "Kind", Type = WalletFieldType.Choice });
			aSchema.Fields.Add(new WalletSchemaField() { ColName = "Site", Caption = "Site", Type = WalletFieldType.URL });
			// A fixed name in the temp folder, so each run overwrites the file from the previous
			// one.
			string sPath = Path.Combine(Path.GetTempPath(), "WalletModelTests.xml");

			// Round trip through the file: only what SaveCopyAs writes and Load reads back is
			// checked below.
			aSchema.SaveCopyAs(sPath);
			WalletSchema aLoaded = WalletSchema.Load(sPath);

			Assert.Equal(3, aLoaded.Fields.Count);
			WalletSchemaField aKey = aLoaded.FindField("Key");
			Assert.Equal(4, aKey.MinLength);
			Assert.Equal(64, aKey.MaxLength);
			// A Choice field saved without choices must load with an empty list; a null list would
			// make Assert.Empty throw.
			Assert.Empty(aLoaded.FindField("Kind").Choices);
			Assert.Equal(WalletFieldType.URL, aLoaded.FindField("Site").Type);
		}
	}
}
