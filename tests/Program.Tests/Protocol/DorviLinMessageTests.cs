/*
 * Checks that MsgArgs written with SerializeToBytes and read back with Deserialize keep every kind
 * of MsgArg value, including the extremes of the integer types, an empty string inside a list, and
 * one MsgArg carrying two kinds at once.
 */
using System.Collections.Generic;
using DorviLin;
using Xunit;

namespace Program.Tests.Protocol
{
	// The RPC link to the local service passes call arguments as MsgArgs: a list of typed MsgArg values.
	public class DorviLinMessageTests
	{
		[Fact]
		public void MsgArgsSurviveRoundTrip()
		{
			// The fourth arg sets both asBool and asFloat, so both must survive in the same
			// MsgArg.
			var args = new MsgArgs { arg = new List<MsgArg> {
				new MsgArg { asString = "C:\\projects\\tower.vim" },
				new MsgArg { asInt = new MsgArgInt { val = int.MinValue } },
				new MsgArg { asUInt64 = new MsgArgUInt64 { val = ulong.MaxValue } },
				new MsgArg { asBool = new MsgArgBool { val = true }, asFloat = new MsgArgFloat { val = -0.5f } },
				new MsgArg { asStrings = new MsgStrings { list = new List<string> { "a", "", "b" } } },
				new MsgArg { asBinary = new byte[300] },
			} };
			// Setting the last byte of the 300-byte payload means a read that cut off or
			// zero-filled the tail would fail the equality below.
			args.arg[5].asBinary[299] = 42;

			var read = MsgArgs.Deserialize(MsgArgs.SerializeToBytes(args)).arg;

			Assert.Equal(6, read.Count);
			Assert.Equal("C:\\projects\\tower.vim", read[0].asString);
			Assert.Equal(int.MinValue, read[1].asInt.val);
			Assert.Equal(ulong.MaxValue, read[2].asUInt64.val);
			Assert.True(read[3].asBool.val);
			Assert.Equal(-0.5f, read[3].asFloat.val);
			Assert.Equal(new[] { "a", "", "b" }, read[4].asStrings.list);
			Assert.Equal(args.arg[5].asBinary, read[5].asBinary);
		}
	}
}
