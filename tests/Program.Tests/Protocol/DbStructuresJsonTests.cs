/*
 * Checks that revision and content records convert between JSON text and their typed forms through
 * LitJson's JsonMapper. A revision is read, converted with get(), then written and read again to
 * show the text is stable. A content row is wrapped in ContentJsonTo for writing and unwrapped
 * from ContentJson after reading. Broken or wrongly typed input must surface as JsonException.
 */
using System;
using amazon.lib.db;
using LitJson;
using Xunit;

namespace Program.Tests.Protocol
{
	// Revision control reads the web API's revision and content records as JSON and writes them back the same way.
	public class DbStructuresJsonTests
	{
		[Fact]
		public void RevisionRecordReadFromJsonAndWrittenBack()
		{
			// The notes value holds escaped quotes that must come back unescaped, and added_later
			// carries an array of mixed values that reading must accept without failing.
			const string text = "{\"uuid\":\"r-7\",\"number\":7,\"created\":\"2021-03-04 05:06:07\",\"notes\":\"walls \\\"A\\\"\",\"size\":1024,"
				+ "\"author\":{\"id\":3,\"fullname\":\"Ann Lee\",\"email\":\"ann@example.com\",\"frozen\":false},\"added_later\":[1,{}]}";

			var json = JsonMapper.ToObject<ProjectRevJson>(text);
			var rev = json.get();

			Assert.Equal("r-7", rev.uuid);
			Assert.Equal(7, rev.number);
			Assert.Equal("walls \"A\"", rev.notes);
			// On the converted revision, author is the author's email string, while the JSON form
			// keeps the whole author object, as the fullname check below shows.
			Assert.Equal("ann@example.com", rev.author);
			Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7), rev.created);
			var again = JsonMapper.ToObject<ProjectRevJson>(JsonMapper.ToJson(json));
			// Writing the re-read record gives identical text, so nothing is lost or reshaped
			// between one write and the next.
			Assert.Equal(JsonMapper.ToJson(json), JsonMapper.ToJson(again));
			Assert.Equal("Ann Lee", again.author.fullname);
			Assert.Equal(1024, again.size);
		}

		[Fact]
		public void ContentRowSurvivesJsonWithItsLocation()
		{
			var row = new vib.db.Content { uuid = "c-1", content_type = vib.db.ContentType.MISC_PLAN, location = new byte[] { 0, 1, 254, 255 } };

			var text = JsonMapper.ToJson(new ContentJsonTo(row));
			var back = JsonMapper.ToObject<ContentJson>(text).get();

			// The location bytes travel as a Base64 string; the values 0, 1, 254 and 255 cover
			// both ends of the byte range.
			Assert.Equal((string)JsonMapper.ToObject(text)["location"], Convert.ToBase64String(row.location));
			Assert.Equal(row.uuid, back.uuid);
			Assert.Equal(row.content_type, back.content_type);
			Assert.Equal(row.location, back.location);
		}

		// the callers catch JsonException for a record the web API sent broken or of the wrong shape
		[Fact]
		public void BrokenRecordThrowsJsonException()
		{
			Assert.Throws<JsonException>(() => JsonMapper.ToObject<ProjectRevJson>("{\"uuid\":\"r-7\",\"number\":7"));
			// Both a cut-off object and a string where number expects an integer must fail the
			// same way.
			Assert.Throws<JsonException>(() => JsonMapper.ToObject<ProjectRevJson>("{\"uuid\":\"r-7\",\"number\":\"seven\"}"));
		}
	}
}
