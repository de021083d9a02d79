using Xunit;

namespace Program.Tests.Engine
{
	// The Unity stand-in's player loop and scene are static, as the engine's are: tests that run the loop share this
	// collection so that they never run at the same time. The viewer they start connects to the local service
	// stand-in, started for them as the README's start starts it.
	[CollectionDefinition("PlayerLoop", DisableParallelization = true)]
	public class PlayerLoopCollection : ICollectionFixture<Program.Tests.Service.ServiceStandIn> { }
}
