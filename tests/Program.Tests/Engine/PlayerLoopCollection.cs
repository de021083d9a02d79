using Xunit;

namespace Program.Tests.Engine
{
	// The Unity stand-in's player loop and scene are static, as the engine's are: tests that run the loop share this
	// collection so that they never run at the same time.
	[CollectionDefinition("PlayerLoop", DisableParallelization = true)]
	public class PlayerLoopCollection { }
}
