/*
 * Checks that ProjectFile parses "name/revision" and rebuilds the same text, and that the
 * keyed-name helpers split out again the name and the date or crc they packed.
 */
using System;
using amazon.lib;
using Xunit;

namespace Program.Tests.Amazonlib
{
	// Revision control names a project's files "name/revision" and keys them "name|date" or "name|crc".
	public class ProjectFileTests
	{
		[Fact]
		public void FileNameAndRevisionRoundTrip()
		{
			var file = new ProjectFile("model.vim/12");
			Assert.Equal("model.vim", file.name);
			Assert.Equal("12", file.revision);
			Assert.Equal("model.vim/12", new ProjectFile(file.ToString()).ToString());
			Assert.Throws<ArgumentException>(() => new ProjectFile("no-revision"));
		}

		[Fact]
		public void KeyedNamesGiveBackTheirNameAndDate()
		{
			var date = new DateTime(2020, 5, 17, 10, 30, 0);
			DateTime read;
			// A name that itself contains '|' still comes back whole, and the date survives to the
			// second.
			Assert.Equal("a|b", ProjectFile.ExtractNameAndDate(ProjectFile.MakeNameDate("a|b", date), out read));
			Assert.Equal(date, read);
			string crc;
			Assert.Equal("scene", ProjectFile.ExtractNameAndSecond(ProjectFile.MakeNameCrc("scene", 42), out crc));
			Assert.Equal("42", crc);
			// A string with no key separator is refused with ArgumentException, just as a file
			// name without "/revision" is.
			Assert.Throws<ArgumentException>(() => ProjectFile.ExtractName("plain"));
		}
	}
}
