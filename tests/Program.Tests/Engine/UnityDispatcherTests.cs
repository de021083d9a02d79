/*
 * Starts a dispatcher in a fresh scene, posts to it from pool threads and steps the loop on the
 * test thread. Posting from a Task and waiting for that Task makes sure the work is queued before
 * the first step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Program.Tests.Engine
{
	// UnityDispatcher (001) hands work from other threads to the player loop: actions run in a LateUpdate,
	// coroutines one step per end of frame, and Invoke2 holds its caller until the coroutine has ended.
	[Collection("PlayerLoop")]
	public class UnityDispatcherTests
	{
		static void NewScene()
		{
			PlayerLoopHost.Reset();
			PlayerLoopHost.FixedDeltaTime = 0.02f;
			new GameObject("UnityDispatcher").AddComponent<UnityDispatcher>();
		}

		[Fact]
		public void ActionPostedFromAWorkerRunsOnTheLoopThreadAtTheNextFramesLateUpdate()
		{
			NewScene();
			int loopThread = Thread.CurrentThread.ManagedThreadId, ranOn = 0, ranAt = 0;
			Task.Run(() => UnityDispatcher.BeginInvoke(() => { ranOn = Thread.CurrentThread.ManagedThreadId; ranAt = Time.frameCount; })).Wait();
			// Nothing runs without a step, and the first step after posting is not enough: the
			// action runs on the loop's thread in frame 2.
			Assert.Equal(0, ranOn);
			PlayerLoopHost.Step();
			Assert.Equal(0, ranOn);
			PlayerLoopHost.Step();
			Assert.Equal(loopThread, ranOn);
			Assert.Equal(2, ranAt);
		}

		[Fact]
		public void Invoke2HoldsTheWorkerUntilTheCoroutineHasRunToItsEndOnTheLoop()
		{
			NewScene();
			var frames = new List<int>();
			IEnumerator Work() { frames.Add(Time.frameCount); yield return null; frames.Add(Time.frameCount); yield return null; frames.Add(Time.frameCount); }
			var worker = Task.Run(() => UnityDispatcher.Invoke2(Work));
			// No frames run during the 100 ms sleep, so the worker must still be held.
			Thread.Sleep(100);
			Assert.False(worker.IsCompleted);
			var clock = System.Diagnostics.Stopwatch.StartNew();
			while (!worker.Wait(10) && clock.Elapsed.TotalSeconds < 10) PlayerLoopHost.Step();
			Assert.True(worker.IsCompleted);
			Assert.Equal(3, frames.Count);
			// The last two records come from consecutive frames, one frame per yield.
			Assert.Equal(frames[1] + 1, frames[2]);
		}
	}
}
