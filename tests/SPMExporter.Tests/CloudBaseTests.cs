// The base under the cloud jobs: the JSON the services answer with.
using Galvira.Util;
using Xunit;

namespace SPMExporter.Tests
{
	[Collection("Exporter")]
	public class CloudBaseTests
	{
		[Fact]
		public void JsonNullMember_ReadsAsAnEmptyString()
		{
			JsonValue aAnswer = JsonValue.Parse("{ \"access_token\": \"a1\", \"refresh_token\": null }");

			Assert.Equal("a1", aAnswer["access_token"].ValueAsString);
			Assert.Equal("", aAnswer["refresh_token"].ValueAsString);
		}
	}
}
