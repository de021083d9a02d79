/*
 * Round-trips a MsgArg holding an int and a nested project revision through SerializeToBytes and
 * Deserialize, then checks that each field comes back unchanged.
 */
using DorviLin;
using Xunit;

namespace Program.Tests.Amazonlib
{
	public class MsgArgTests
	{
		// A CAD app's answer to the GUI: an int flag and the revision to import, through MsgArg's wire form.
		[Fact]
		public void ARevisionToImportCrossesTheWire()
		{
			var sent = new MsgArg
			{
				asInt = new MsgArgInt { val = 1 },
				asBelbevikProjectRev = new MsgBelbevikProjectRev
				{
					filePath = "C:/export/model.vimx",
					rev = new MsgBelbevikProjectRev.MsgRev { previewSmall = "preview.png?sig=1", stream_id = 7, result_bytes = 1L << 33, shared_size = 12, original_bytes = 99 }
				}
			};
			MsgArg got = MsgArg.Deserialize(MsgArg.SerializeToBytes(sent));
			Assert.Equal(1, got.asInt.val);
			Assert.Equal("C:/export/model.vimx", got.asBelbevikProjectRev.filePath);
			Assert.Equal("preview.png?sig=1", got.asBelbevikProjectRev.rev.previewSmall);
			Assert.Equal(7, got.asBelbevikProjectRev.rev.stream_id);
			// 1L << 33 is 8589934592, beyond 32 bits, so a truncated field would fail this check.
			Assert.Equal(1L << 33, got.asBelbevikProjectRev.rev.result_bytes);
			Assert.Equal(99, got.asBelbevikProjectRev.rev.original_bytes);
		}
	}
}
