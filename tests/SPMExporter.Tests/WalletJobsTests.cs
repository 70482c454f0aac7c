// Jobs 2 to 11: the wallet file, its folders and records, through SPMExporterImpl as the program
// calls it; what was written is read back through the model after the wallet is opened again.
using System;
using System.IO;
using System.Linq;
using Galvira.SubWallet.Model;
using Xunit;
using static SPMExporter.Tests.ExporterFixture;

namespace SPMExporter.Tests
{
	/// <summary>
	/// Tests in the same xUnit collection run one after another and share one ExporterFixture;
	/// these tests depend on that because they read Main.MainState and swap Console.Out, both
	/// shared by the whole process.
	/// </summary>
	[Collection("Exporter")]
	public class WalletJobsTests
	{
		/// <summary>
		/// Every wallet here is created and reopened with this value; OpenWallet with any other
		/// password leaves Main.MainState null, as the wrong-password test shows.
		/// </summary>
		const string PASSWORD = "s3cret pass";
		/// <summary>
		/// Schema GUID expected both on the default Passwords folder and on a folder created with
		/// type 0.
		/// </summary>
		const string PASSWORDS_GUID = "e96a0165-bd91-4167-8a6a-e94d9d22be9f";

		readonly ExporterFixture m_aFixture;
		/// <summary>
		/// The fixture's exporter, shared by every test in the collection, so wallet state carries
		/// over unless each test closes its wallet.
		/// </summary>
		readonly SPMExporterImpl x;

		public WalletJobsTests(ExporterFixture aFixture)
		{
			m_aFixture = aFixture;
			x = aFixture.Exporter;
		}

		// A new wallet of that name, opened.
		string OpenNew(string sName)
		{
			string sPath = m_aFixture.PathOf(sName + ".wlt");
			x.CreateWallet(U(sPath), U(PASSWORD));
			x.OpenWallet(U(sPath), U(PASSWORD));
			// A failed open leaves MainState null, so checking here stops a test before it fails
			// later with a less clear error.
			Assert.NotNull(Main.MainState);
			return sPath;
		}

		// Closes the wallet and opens it again; gives what CloseWallet printed.
		string Reopen(string sPath)
		{
			// Closing first is what writes the changes; the returned text says "File updated!" or
			// "File unchanged!", which some tests check.
			string sOutput = Close();
			x.OpenWallet(U(sPath), U(PASSWORD));
			return sOutput;
		}

		string Close()
		{
			// CloseWallet reports by writing to the console, so its output is captured here; the
			// finally block puts the old writer back even if CloseWallet throws, so later tests
			// are not left writing into this capture.
			TextWriter aOut = Console.Out;
			StringWriter aCapture = new StringWriter();
			Console.SetOut(aCapture);
			try
			{
				x.CloseWallet();
			}
			finally
			{
				Console.SetOut(aOut);
			}
			return aCapture.ToString();
		}

		static WalletFolder Sub(WalletFolder aParent, string sName)
		{
			// Single fails the test unless exactly one folder from GetAllSubFolders(false) has the
			// name, so both a missing name and a duplicate one are caught.
			return aParent.GetAllSubFolders(false).Single(f => f.Name == sName);
		}

		static WalletFolder Top(string sName)
		{
			return Sub(Main.MainState.CurrentWallet.RootFolder, sName);
		}

		static WalletObject Record(WalletFolder aFolder, string sName)
		{
			return aFolder.GetAllObjects(false).Single(o => o.Name == sName);
		}

		/// <summary>
		/// Arguments come in pairs, a column name followed by its expected value: ("UserID", "u")
		/// checks aRecord["UserID"] == "u"; with an odd count the last name has no value and
		/// indexing throws.
		/// </summary>
		static void AssertValues(WalletObject aRecord, params string[] vsColumnsAndValues)
		{
			for (int i = 0; i < vsColumnsAndValues.Length; i += 2)
				Assert.Equal(vsColumnsAndValues[i + 1], aRecord[vsColumnsAndValues[i]]);
		}

		[Fact]
		public void CreateWallet_WritesDefaultContent_AndClosingUnchangedWritesNothing()
		{
			string sPath = m_aFixture.PathOf("Default.wlt");
			x.CreateWallet(U(sPath), U(PASSWORD));
			x.OpenWallet(U(sPath), U(PASSWORD));

			Wallet aWallet = Main.MainState.CurrentWallet;
			Assert.Equal("Default", aWallet.RootFolder.Name);
			string[] vsNames = aWallet.RootFolder.GetAllSubFolders(true).Select(f => f.Name).ToArray();
			// Assert.Equal compares arrays element by element, so the order of the six default
			// folders is checked as well.
			Assert.Equal(new[] { "Bank Accounts", "Credit Cards", "Favorites", "Master Data", "Passwords", "Text Notes" }, vsNames);
			Assert.Equal(PASSWORDS_GUID, Top("Passwords").SchemaGUID);
			Assert.Equal(WalletObjectType.TextNotes, Top("Text Notes").ObjectType);

			// The bytes are compared to show that closing an unchanged wallet leaves the file as
			// it was.
			byte[] vBefore = File.ReadAllBytes(sPath);
			Assert.Contains("File unchanged!", Close());
			Assert.Equal(vBefore, File.ReadAllBytes(sPath));
		}

		[Fact]
		public void OpenWallet_WithWrongPassword_OpensNothing()
		{
			string sPath = m_aFixture.PathOf("Locked.wlt");
			x.CreateWallet(U(sPath), U(PASSWORD));

			x.OpenWallet(U(sPath), U("wrong"));

			Assert.Null(Main.MainState);
		}

		[Fact]
		public void CreateFolder_MakesTopLevelTableOfEachType()
		{
			string sPath = OpenNew("Folders");
			// The index is the type number passed to CreateFolder; null for type 4 means that
			// folder is expected to have no schema at all.
			string[] vsGUIDs = { PASSWORDS_GUID, "2e16e708-1ed5-483e-a3e7-36c0abd9e130",
				"6c3fd6d0-89f7-4068-b816-ee405f615445", "af82c458-336a-4769-a9a1-f97ae548049e", null,
				"6f7e583a-f7b7-4f9d-8d89-917267c27260" };
			for (int nType = 0; nType < vsGUIDs.Length; nType++)
				x.CreateFolder(nType, U("Folder " + nType));

			Assert.Contains("File updated!", Reopen(sPath));

			for (int nType = 0; nType < vsGUIDs.Length; nType++)
			{
				WalletFolder aFolder = Top("Folder " + nType);
				Assert.IsType<WalletRecordFolder>(aFolder);
				Assert.Equal(WalletFolder.ROOTFOLDER_OID, aFolder.ParentOID);
				if (vsGUIDs[nType] != null)
					Assert.Equal(vsGUIDs[nType], aFolder.SchemaGUID);
				else
					Assert.Null(aFolder.GetSchema());
			}
			Close();
		}

		[Fact]
		public void CreateSubFolder_GoesBelowCurrentFolderOrBesideIt()
		{
			string sPath = OpenNew("SubFolders");
			x.CreateFolder(0, U("Web"));
			// Banking is created with 1, below Web; Cards, created with 0, is expected to land
			// beside Banking, so both end up directly under Web.
			x.CreateSubFolder(1, U("Banking"), 1);
			x.CreateSubFolder(2, U("Cards"), 0);

			Reopen(sPath);

			WalletFolder aWeb = Top("Web");
			Assert.Equal("2e16e708-1ed5-483e-a3e7-36c0abd9e130", Sub(aWeb, "Banking").SchemaGUID);
			Assert.Equal("6c3fd6d0-89f7-4068-b816-ee405f615445", Sub(aWeb, "Cards").SchemaGUID);
			Close();
		}

		[Fact]
		public void FindFolder_MakesFolderCurrent_FromCurrentParentOrFromRoot()
		{
			string sPath = OpenNew("Find");
			x.CreateFolder(0, U("A"));
			x.CreateSubFolder(0, U("A1"), 1);
			x.CreateSubFolder(0, U("A2"), 0);

			// Current folder is A2. With 0, A1 is found among its siblings (1); with 1, A is found
			// from the root; A1 is not at the top level, so the search from the root gives 0, as
			// does an unknown name.
			Assert.Equal(1, x.FindFolder(U("A1"), 0));
			x.AddRecord(0, "in A1", new string[0], new string[0]);
			Assert.Equal(1, x.FindFolder(U("A"), 1));
			x.AddRecord(0, "in A", new string[0], new string[0]);
			Assert.Equal(0, x.FindFolder(U("A1"), 1));
			Assert.Equal(0, x.FindFolder(U("Nowhere"), 0));

			Reopen(sPath);

			WalletFolder aA = Top("A");
			// Each record lands in whichever folder FindFolder last made current.
			Assert.Equal("in A", aA.GetAllObjects(false).Single().Name);
			Assert.Equal("in A1", Sub(aA, "A1").GetAllObjects(false).Single().Name);
			Assert.Empty(Sub(aA, "A2").GetAllObjects(false));
			Close();
		}

		[Fact]
		public void AddPasswordRecord_StoresEveryField()
		{
			string sPath = OpenNew("PasswordRecord");
			x.CreateFolder(0, U("Web"));
			// Returns 1 on success; the semicolon, quote and CRLF in the values show they survive
			// saving and reopening, and the numbers 1 and 0 come back as the strings "1" and "0".
			Assert.Equal(1, x.AddPasswordRecord(U("Mail"), U("joe"), U("pa;ss\"word"), U("line 1\r\nline 2"),
				U("mail.example.org"), U("login"), U("pwd"), 1, 0, U("private,mail"), U("mail")));

			Reopen(sPath);

			// IconName is not passed in, yet the record is expected to carry it.
			AssertValues(Record(Top("Web"), "Mail"), "Notes", "line 1\r\nline 2", "UserID", "joe",
				"Password", "pa;ss\"word", "Domain", "mail.example.org", "UsernameId", "login",
				"PasswordId", "pwd", "Autofill", "1", "AutofillEnabled", "0", "Tags", "private,mail",
				"Keyword", "mail", "IconName", "InternetRecord.ico");
			Close();
		}

		[Fact]
		public void AddAccountRecord_StoresEveryField()
		{
			string sPath = OpenNew("AccountRecord");
			x.CreateFolder(1, U("Banks"));
			Assert.Equal(1, x.AddAccountRecord(U("Giro"), U("Some Bank"), U("10020030"), U("123456"),
				U("joe"), U("1234"), U("note"), U("bank.example.org"), U("DE02100200300000123456"), U("SOMEDEBBXXX")));

			Reopen(sPath);

			AssertValues(Record(Top("Banks"), "Giro"), "Notes", "note", "BankName", "Some Bank",
				"BankCode", "10020030", "AcctNo", "123456", "UserID", "joe", "PIN", "1234",
				"Domain", "bank.example.org", "IBAN", "DE02100200300000123456", "BIC", "SOMEDEBBXXX");
			Close();
		}

		[Fact]
		public void AddCardRecord_StoresEveryField()
		{
			string sPath = OpenNew("CardRecord");
			x.CreateFolder(2, U("Cards"));
			Assert.Equal(1, x.AddCardRecord(U("Visa"), U("VISA"), U("4111111111111111"), U("9876"),
				U("Joe Doe"), U("Some Bank"), U("01/24"), U("12/28"), U("321")));

			Reopen(sPath);

			AssertValues(Record(Top("Cards"), "Visa"), "CardType", "VISA", "CardNo", "4111111111111111",
				"PIN", "9876", "CardHolder", "Joe Doe", "CardIssuer", "Some Bank", "ValidFrom", "01/24",
				"ValidThru", "12/28", "CardSecurityCode", "321");
			Close();
		}

		[Fact]
		public void AddRecord_StoresKeysAsColumns_AndRefusesUnequalKeysAndValues()
		{
			string sPath = OpenNew("GenericRecord");
			x.CreateFolder(3, U("Contacts"));
			Assert.Equal(1, x.AddRecord(3, "Me", new[] { "FirstName", "LastName", "City", "Notes" },
				new[] { "Joe", "Doe", "Berlin", "n" }));
			// Two keys with one value gives 0 and adds no record, which is why only "Me" is
			// present after reopening.
			Assert.Equal(0, x.AddRecord(3, "Broken", new[] { "FirstName", "LastName" }, new[] { "Joe" }));

			Reopen(sPath);

			WalletFolder aContacts = Top("Contacts");
			Assert.Single(aContacts.GetAllObjects(false));
			AssertValues(Record(aContacts, "Me"), "FirstName", "Joe", "LastName", "Doe", "City", "Berlin", "Notes", "n");
			Close();
		}

		[Fact]
		public void EnumItems_WalksTheOpenWallet()
		{
			OpenNew("Enum");
			x.CreateFolder(0, U("Web"));
			x.AddRecord(0, "r", new[] { "UserID" }, new[] { "u" });

			// Only checks that walking an open wallet with a folder and a record does not throw.
			x.EnumItems();

			Close();
		}

		[Fact]
		public void SelectObject_WithoutHistoryFolderPath_SelectsRecord()
		{
			OpenNew("Select");
			x.CreateFolder(0, U("Web"));
			x.AddRecord(0, "r", new[] { "UserID" }, new[] { "u" });
			WalletObject aRecord = Record(Top("Web"), "r");

			Main.MainState.SelectObject(aRecord);

			Assert.Same(aRecord, Main.MainState.CurrentObject);
			Close();
		}

		[Fact]
		public void ExportHTML_EncodesRecordValues()
		{
			OpenNew("Html");
			x.CreateFolder(0, U("Web"));
			x.AddPasswordRecord(U("Mail"), U("<b>joe</b>"), U("a&b"), U(""), U(""), U(""), U(""), 0, 0, U(""), U(""));
			StringWriter aHtml = new StringWriter();

			// The record is exported straight from the open wallet, without a save.
			Record(Top("Web"), "Mail").ExportHTML(aHtml);

			// Angle brackets and ampersands must arrive HTML-encoded, and the password value sits
			// in its own cell class.
			Assert.Contains("<td>&lt;b&gt;joe&lt;/b&gt;</td>", aHtml.ToString());
			Assert.Contains("<td class=\"password\">a&amp;b</td>", aHtml.ToString());
			Close();
		}
	}
}
