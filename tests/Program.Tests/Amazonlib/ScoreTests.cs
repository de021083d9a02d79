using amazon.lib;
using Xunit;

namespace Program.Tests.Amazonlib
{
	// A sync's progress in bytes: each object moved is counted (Counter) into the running operation's score.
	[Collection("Transfer score")]
	public class ScoreTests
	{
		[Fact]
		public void MovedObjectsAddUpAndLessToMoveShrinksTheTotal()
		{
			ScoreCounter.Init(1000, SyncOperation.Update);
			using (ScoreCounter.ProcessS3(300, 2f, ScoreCounter.objType.chunk)) { }
			var file = ScoreCounter.ProcessFile(200, 400, 1f, ScoreCounter.objType.downloadFile);
			file.Dispose();
			ScoreCounter.DecrementTotal(100);

			var info = ScoreCounter.GetScoreInfo();
			Assert.Equal(SyncOperation.Update, info.operation);
			Assert.Equal(500, info.transferredBytes);
			Assert.Equal(900, info.totalBytes);
			Assert.Equal(800, info.transferredBytes2);

			Assert.True(ScoreCounter.InitIfNotExist(50, SyncOperation.Commit));
			ScoreCounter.Reset();
			Assert.Null(ScoreCounter.GetScoreInfo());
			Assert.False(ScoreCounter.InitIfNotExist(50, SyncOperation.Commit));
			ScoreCounter.Reset();
		}

		[Fact]
		public void ACompletedCompressedFileCountsItsUncompressedSize()
		{
			ScoreCounter.Init(1000, SyncOperation.Update);
			ScoreCounter.ProcessFile(400, 400, 2f, ScoreCounter.objType.downloadFile).Dispose();

			var info = ScoreCounter.GetScoreInfo();
			Assert.Equal(400, info.transferredBytes);
			Assert.Equal(800, info.transferredBytes2);
			ScoreCounter.Reset();
		}
	}
}
