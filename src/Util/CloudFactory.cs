namespace Galvira.Util
{
	/// <summary>
	/// Creates the cloud service of a name given in SPMExporter.ServiceId (the names the services
	/// report), or null for a name without a service class here, such as NONE and FILEEXPORT.
	/// </summary>
	public static class CloudFactory
	{
		// The Dropbox app key whose token secret SPMExporterImpl.IsAuthorized looks up. The code
		// names no other client id or secret (CloudTelekom sets its own id), so they stay empty.
		private const string DROPBOX_APP_KEY = "YOUR_DROPBOX_APP_KEY";

		public static ICloudService Create(string sName)
		{
			switch (sName)
			{
			case CloudDropbox.SERVICENAME:
				return new CloudDropbox(DROPBOX_APP_KEY, "");
			case CloudTelekom.SERVICENAME:
				return new CloudTelekom("", "");
			case CloudMicrosoft.SERVICENAME:
				return new CloudMicrosoft("", "");
			case CloudGoogle.SERVICENAME:
				return new CloudGoogle("", "");
			}
			return null;
		}
	}
}
