/*
 * Streams scene objects in and out of memory on a background thread, picking each object's level
 * of detail from camera distance and size. A thread loop runs steps until stopped. Each step
 * copies the camera state under a lock, walks the object and collider trees with frustum, shadow
 * or box planes, and builds a priority list. In memory-sorted mode it trims that list to a memory
 * budget. It then loads entries and hands them to the main thread through preWorksList, worksList
 * and three swapped render-list buffers. The rest opens, loads and closes a project and gives read
 * access to the collider objects.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;
using vim;
using Color = UnityEngine.Color;
using Vector3 = UnityEngine.Vector3;

using iGUI;

public sealed partial class SceneBuilder2
{
	// processing obhject worker step (calls from thread)
	private void threadProcItem(ObjectMem obj)
	{
		// Each object is handled at most once per strategy tick, so an object reached by several
		// plane sets or passes in one step is added to priorityList only once.
		if (obj.strategy_tick == strategy_cur_tick)
		{
			return;
		}
		obj.strategy_tick = strategy_cur_tick;

		// updating objects
		int delta_tick = obj.lastTick;
		// A lastTick inside [thread_minTick, thread_tick] marks an object touched recently. Such
		// objects skip the LOD calculation and are only queued again.
		if (thread_minTick <= delta_tick && delta_tick <= thread_tick)
		{
			// checking changes in this frame
			if (obj.requestLod >= 0 || obj.currentLod >= 0)
			{
				// In memory-sorted mode every active object must reach priorityList so the budget
				// pass can weigh it. Otherwise only objects whose requested LOD is not fully
				// loaded need more work.
				if (strategyIsSortMemory || !obj.requestCompleteLoaded)
				{
					priorityList.Add(obj);
				}
				if (renderListThreadUpdating && obj.currentLod >= 0)
				{
					renderListThread.Add(obj);
				}
			}
		}
		else if (obj.currentLod != obj.requestLod)
		{
			// checking complete changes
			if (obj.requestLod >= 0 || obj.currentLod >= 0)
			{
				if (strategyIsSortMemory || !obj.requestCompleteLoaded)
				{
					priorityList.Add(obj);
				}
				if (renderListThreadUpdating && obj.currentLod >= 0)
				{
					renderListThread.Add(obj);
				}
			}
		}
		else
		{
			// updating lod and checking memory
			int lod = -1;
			// lod stays -1 (unload) when the object is disabled in memory-sorted mode, lies beyond
			// the far clip distance or is too small on screen.
			if (obj.enabled || !strategyIsSortMemory)
			{
				float camDistance2 = (thread_camPos - obj.pos).sqrMagnitude;
				// Subtracting the squared radius keeps objects whose bounding sphere may reach
				// into range. The test compares squared values against farClipPlane squared.
				if (camDistance2 - obj.radius2 < thread_maxDistance2)
				{
					if (camDistance2 > 0.0f && obj.meshMem.def.lods.Count > 1)
					{
						// lod_coef grows with projected size. Example: radius2 = 4, bias2 = 1,
						// camDistance2 = 400 gives 4/400/0.58 ≈ 0.0172, which is above the
						// threshold, so a LOD is chosen.
						float lod_coef = obj.radius2 * thread_lodBias2 / camDistance2 / 0.58f;
						if (lod_coef > 2.4414062e-6f)
						{
							List<LodDef> lods = obj.meshMem.def.lods;
							int count = lods.Count;
							lod = 0;
							// This picks the first LOD whose square is below lod_coef. With
							// squares {0.1, 0.01, 0.001} and lod_coef 0.0172 it gives lod 1. If no
							// entry matches, the loop ends at count and lod is clamped to the last
							// LOD.
							for(; lod < count; lod++)
							{
								if (lod_coef > lods[lod].square)
									break;
							}
							if (lod == count)
								lod = count - 1;
						}
					}
					else
					{
						// A camera at distance zero, or a mesh with a single LOD, uses LOD 0
						// whenever it is within range.
						lod = 0;
					}
				}

				// For a perspective camera this stores squared distance over squared radius, so a
				// large object counts as nearer. With an orthographic camera distance is ignored
				// and only size counts.
				if(thread_cameraOrtho)
				    obj.distanceToCamera = 1f / obj.radius2;
				else
				    obj.distanceToCamera = camDistance2 / obj.radius2;
			}
			// In memory-sorted mode every in-range object is queued again each step so the budget
			// pass sees all of them, and loaded out-of-range objects are unloaded. Otherwise only
			// a LOD change produces work.
			if (strategyIsSortMemory)
			{
				if (lod >= 0)
				{
					// _requestLod is the thread-side target; requestLod takes its value only in
					// the load pass below.
					obj._requestLod = lod;
					priorityList.Add(obj);
				}
				else if (obj.currentLod >= 0)
				{
					threadAddWorkRemove(obj);
				}
			}
			else if (lod != obj.currentLod)
			{
				if (lod >= 0)
				{
					obj._requestLod = lod;
					priorityList.Add(obj);
				}
				else
				{
					threadAddWorkRemove(obj);
				}
			}
			else
			{
				// An unchanged LOD refreshes lastTick, so the following steps take the cheap
				// recent branch until the tick window expires.
				obj.lastTick = thread_tick;
			}
			// Only the tree traversal phase has the updating flag set, so visible-map passes add
			// nothing to the render list.
			if (renderListThreadUpdating && lod >= 0)
			{
				renderListThread.Add(obj);
			}
		}
	}

	/// <summary>
	/// This is the removal pass for frustum streaming. Visible-map entries not touched within the
	/// tick window are unloaded. An object is kept while its LOD change is in flight or its
	/// requested LOD has not finished loading. Colliders are removed directly.
	/// </summary>
	private void threadProcItemCheckRemove(object item)
	{
		if (item == null)
		{
			return;
		}
		ObjectBaseMem objectMem = (ObjectBaseMem)item;
		if (objectMem.strategy_tick == strategy_cur_tick)
		{
			return;
		}
		objectMem.strategy_tick = strategy_cur_tick;
		int delta_tick = objectMem.lastTick;
		// Entries touched recently were seen by this step and stay.
		if (thread_minTick <= delta_tick && delta_tick <= thread_tick)
		{
			// checking changes in this frame
		}
		else if (objectMem is ObjectMem)
		{
			ObjectMem obj = (ObjectMem)objectMem;
			if (obj.currentLod != obj.requestLod)
			{
				return;
			}
			if (obj.currentLod != -1 && obj.requestCompleteLoaded)
			{
				threadAddWorkRemove(obj);
			}
		}
		else
		{
			ObjectColliderMem obj = (ObjectColliderMem)objectMem;
			if (obj.currentLod != -1)
			{
				threadRemove(obj);
			}
		}
	}

	private void threadVisibleMapProcess()
	{
		// The next entry is fetched before the current key is processed, because processing can
		// remove that key from visibleMap through threadAddWorkRemove.
		HashMapExt.IEntry entry = visibleMap.nextEntryNoCheck(null);
		while (entry != null)
		{
			object value = entry.getKey();
			entry = visibleMap.nextEntryNoCheck(entry);
			if (value is ObjectMem)
				threadProcItem((ObjectMem)value);
			else
				threadProcColliderItem((ObjectColliderMem)value);
		}
	}

	private void threadVisibleMapRemoveProcess()
	{
		HashMapExt.IEntry entry = visibleMap.nextEntryNoCheck(null);
		while (entry != null)
		{
			object value = entry.getKey();
			entry = visibleMap.nextEntryNoCheck(entry);
			threadProcItemCheckRemove(value);
		}
	}

	/// <summary>
	/// Schedules an unload. Both LOD requests are cleared, and the object goes to the front of
	/// worksList, ahead of queued loads, and leaves visibleMap. With no LOD requested the call has
	/// no effect, so calling it twice is harmless.
	/// </summary>
	private void threadAddWorkRemove(ObjectMem objectMem)
	{
		// synchronizing variables: 'requestLod', '_requestLod', 'current_lod', 'currentCompleteLoaded'
		if (objectMem.requestLod >= 0)
		{
			objectMem.requestLod = objectMem._requestLod = -1;
			objectMem.lastTick = thread_tick;
			lock (worksList)
			{
				worksList.AddFirst(objectMem);
			}
			visibleMap.remove(objectMem);
		}
	}

	/// <summary>
	/// One streaming step: snapshot the environment, collect candidates, enforce memory, load, then
	/// publish works and the render list. Any exception is logged and the loop runs the next step.
	/// </summary>
	private void threadStepN()
	{
		try
		{
			strategyUpdate();

			// While a screenshot exists and memory is below its maximum, the step idles.
			if (ScreenShotExist && strategy_cur_mem < strategy_max_mem)
			{
				Thread.Sleep(30);
				return;
			}

			// locking step params
			float lodBias, nearClipPlane, farClipPlane, shadowClipPlane;
			Plane[] frustumPlanes;
			bool collisionsDetector;
			Plane[] boxPlanes = null;
			Plane[] extLightPlanes = null;

			bool envIglooIsActive;

			// Values written by the main thread are copied under one lock, so the step works on a
			// consistent snapshot.
			lock (envLock)
			{
				thread_cameraOrtho = envCameraOrtho;
				thread_camPos = envCameraPos;
				frustumPlanes = envFrustumPlanes;
				lodBias = envLodBias;
				nearClipPlane = envNearClipPlane;
				farClipPlane = envFarClipPlane;
				shadowClipPlane = envShadowClipPlane;
				collisionsDetector = envCollisionsDetector;
				boxPlanes = envBoxPlanes;

				// Clip planes go after the six frustum planes in preset arrays. Six clip planes
				// fill slots 6 to 11 of the larger array; any other count copies only the first
				// plane into slot 6 of the smaller one.
				if (envFrustumPlanesClip != null)
				{
					if (envFrustumPlanesClip.Length == 6)
					{
						threadFrustumPlanesClip = threadFrustumPlanesClip6;
						for (int i = 0; i < 6; i++)
						{
							threadFrustumPlanesClip6[6 + i] = envFrustumPlanesClip[i];
						}
					}
					else
					{
						threadFrustumPlanesClip = threadFrustumPlanesClip1;
						threadFrustumPlanesClip1[6] = envFrustumPlanesClip[0];
					}
				}
				else
				{
					threadFrustumPlanesClip = null;
				}

				// Pending change flags are merged into strategy_changes, and the thread-side set
				// is reset to LoadAll.
				strategy_changes |= strategy_thread_changes;
				strategy_thread_changes = Strategy.LoadAll;
				envIglooIsActive = iglooIsActive;
			}

			// Until the main thread provides frustum planes there is nothing to test against.
			if (frustumPlanes == null)
			{
				Thread.Sleep(30);
				return;
			}

			for (int i = 0; i < frustumPlanes.Length; i++)
			{
				Vector3 xxx = frustumPlanes[i].normal;
				xxx.Normalize();
			}

			// Shadow-caster planes are built only when the shadow distance reaches beyond the near
			// plane.
			if (shadowClipPlane > nearClipPlane)
			{
				extLightPlanes = makePlanesForShadows(frustumPlanes,
					nearClipPlane, shadowClipPlane, thread_camPos, envFromSun);
			}

			// The six frustum planes are copied into the clip array ahead of the clip planes, and
			// the combined array replaces frustumPlanes for the tree queries.
			if (threadFrustumPlanesClip != null)
			{
				for (int i = 0; i < 6; i++)
				{
					threadFrustumPlanesClip[i] = frustumPlanes[i];
				}
				frustumPlanes = threadFrustumPlanesClip;
			}

			// A bias below 0.01, including zero or a negative value, becomes 1, so lod_coef cannot
			// collapse to zero.
			if (lodBias < 0.01)
				lodBias = 1;
			thread_lodBias2 = lodBias*lodBias;
			thread_maxDistance2 = farClipPlane*farClipPlane;

			// Masking off the sign bit keeps ticks non-negative after Environment.TickCount wraps.
			thread_tick = Environment.TickCount & 0x7fffffff;
			// The window is twice the last step's duration, clamped to 500–5000 ms first. A 200 ms
			// step gives thread_minTick = tick - 1000, and an 8000 ms step gives tick - 10000.
			int delta_tick = thread_last_delta_tick;
			if (delta_tick < 500)
				delta_tick = 500;
			if (delta_tick > 5000)
				delta_tick = 5000;
			thread_minTick = thread_tick - delta_tick * 2;

			priorityList.Clear();

			renderListThread.Clear();
			// renderListThread now holds the previous buffer swapped back by toRenderListBuf, so
			// it is cleared before being refilled.
			renderListThreadUpdating = true;

			// visibleMap's entries are invalid after bvh work
			if (bvhObjects != null)
			{
				// In igloo mode only the box planes are queried; otherwise the frustum and the
				// optional shadow planes are queried.
				if (envIglooIsActive)
				{
					if (boxPlanes != null)
					{
						bvhObjects.reportPlanesOverlappingNodex(threadBvhProcessFrustum, boxPlanes);
					}
				}
				else
				{
					bvhObjects.reportPlanesOverlappingNodex(threadBvhProcessFrustum, frustumPlanes);
					if (extLightPlanes != null)
					{
						bvhObjects.reportPlanesOverlappingNodex(threadBvhProcessFrustum, extLightPlanes);
					}
				}
			}
			// Colliders are queried only when fileMap is not in use. With collision detection on,
			// a 20-unit cube around the camera is queried as well.
			if (bvhColliders != null && !fileMap.isUsed)
			{
				bvhColliders.reportPlanesOverlappingNodex(threadBvhProcessColliderFrustum, frustumPlanes);
				if (collisionsDetector)
				{
					Vector3 p = new Vector3(10f, 10f, 10f);
					Vector3 min = thread_camPos - p;
					Vector3 max = thread_camPos + p;
					bvhColliders.reportAabbOverlappingNodex(threadBvhProcessColliderFrustum, min, max);
				}
			}

			renderListThreadUpdating = false;

			if (!threadRun)
			{
				return;
			}

			// within area radius
			if (strategyIsStreamArea)
			{
				// Area streaming re-evaluates every visible-map entry, including objects that left
				// the frustum.
				threadVisibleMapProcess();
			}

			if (strategyIsStreamFrustum)
			{
				// Frustum streaming only unloads stale visible-map entries.
				threadVisibleMapRemoveProcess();
			}

			if (!threadRun)
			{
				return;
			}

			// With nothing to load, the sleep avoids a busy loop. The step still goes on to
			// publish works and the render list.
			if (priorityList.Count == 0)
			{
				// loading complete
				// sometimes we need to update system
				Thread.Sleep(30);
				if (!threadRun)
				{
					return;
				}
			}

			// The passes below rely on this order: earlier entries are kept and loaded first,
			// later ones are dropped once memory runs out.
			priorityList.Sort(objectBaseMemComparer);

			int start_thread_tick;

			start_thread_tick = Environment.TickCount & 0x7fffffff;
			// Memory-sorted mode runs three passes: estimate memory up to the red limit, release
			// everything past that point, then load.
			if (strategyIsSortMemory)
			{
				// The estimate starts from the minimum memory, and each MemCheck adds to
				// strategy_cur_check_mem.
				strategy_cur_check_mem = strategy_min_mem;
				int priorityList_count = priorityList.Count;
				int step = 0;
				for ( ; step < priorityList_count; step++)
				{
					ObjectBaseMem objBase = priorityList[step];
					if (objBase is ObjectMem)
					{
						ObjectMem obj = objBase as ObjectMem;
						if (obj._requestLod >= 0)
						{
							obj.MemCheck(this, true);
						}
					}
					else
					{
						ObjectColliderMem obj = objBase as ObjectColliderMem;
						obj.MemCheck(this);
					}
					// The break leaves step at the entry that crossed the limit. With 100 entries
					// crossing at index 37, entries 37 to 99, including the one that crossed, go
					// to the release loop.
					if (strategy_cur_check_mem > strategy_red_mem)
					{
						break;
					}
				}
				if (step < priorityList_count)
				{
					for ( ; step < priorityList_count; step++)
					{
						ObjectBaseMem objBase = priorityList[step];
						if (objBase is ObjectMem)
						{
							ObjectMem obj = objBase as ObjectMem;
							if (obj.MemCheck(this, false))
							{
								// synchronizing variables: 'requestLod', '_requestLod', 'current_lod', 'currentCompleteLoaded'
								if (obj.currentLod != obj.requestLod)
								{
									continue;
								}
								// Only a stable, fully loaded object is unloaded; one with a
								// change in flight is left alone.
								if (obj.currentLod >= 0 && obj._requestLod >= 0 && obj.requestCompleteLoaded)
								{
									threadAddWorkRemove(obj);
								}
							}
						}
						else
						{
							ObjectColliderMem obj = objBase as ObjectColliderMem;
							threadRemove(obj);
						}
					}
				}

				// busy latches once memory exceeds the red limit, the buffer exceeds its maximum,
				// or a Load fails. After that only objects that are already Used at their target
				// proceed, and colliders are skipped.
				bool busy = false; // if last memory operation was not successful and activated busy-flag
				for (step = 0; step < priorityList_count; step++)
				{
					if (busy == false)
					{
						busy = strategy_cur_mem > strategy_red_mem || strategy_cur_mem_buf > strategy_max_mem_buf;
					}
					ObjectBaseMem objBase = priorityList[step];
					if (objBase is ObjectMem)
					{
						ObjectMem obj = objBase as ObjectMem;
						// synchronizing variables: 'requestLod', '_requestLod', 'current_lod', 'currentCompleteLoaded'
						if (!(obj.currentLod != obj.requestLod && obj.requestCompleteLoaded) && obj._requestLod >= 0)
						{
							if (obj.requestLod != obj._requestLod || !obj.requestCompleteLoaded)
							{
								if (busy && !obj.Used(obj._requestLod))
									continue;

								// A new target resets completion and calls Use before loading
								// starts.
								if (obj.requestLod != obj._requestLod)
								{
									obj.requestCompleteLoaded = false;
									obj.requestLod = obj._requestLod;
									obj.Use();
								}

								if (!obj.Load(this))
									busy = true;

								// to compliete rendering
								obj.lastTick = thread_tick;
								// preWorksList shares the worksList lock. New objects enter
								// visibleMap so later passes keep tracking them.
								lock (worksList)
								{
									preWorksList.AddLast(obj);
									if (obj.currentLod < 0)
										visibleMap.put(obj, null);
								}
							}
						}
					}
					else
					{
						if (busy)
							continue;
						ObjectColliderMem obj = objBase as ObjectColliderMem;
						if (obj.currentLod < 0)
						{
							obj.Load(this);
							visibleMap.put(obj, null);
							// to complete rendering
							obj.lastTick = thread_tick;
						}
					}
					if (!threadRun)
					{
						return;
					}
					// The load phase is capped at about one second per step; remaining entries
					// wait for later steps.
					if (DeltaTicks(Environment.TickCount, start_thread_tick) > 1000)
					{
						break;
					}
				}
			}
			else
			{
				// memory aren't sort: res file case
				int priorityList_count = priorityList.Count;
				// Without memory sorting there is no budget pre-pass; entries go straight to
				// loading, still subject to the busy latch.
				bool busy = false; // if last memory operation was not successful and activated busy-flag
				for (int step = 0; step < priorityList_count; step++)
				{
					if (busy == false)
					{
						busy = strategy_cur_mem > strategy_red_mem || strategy_cur_mem_buf > strategy_max_mem_buf;
					}
					ObjectBaseMem objBase = priorityList[step];
					if (objBase is ObjectMem)
					{
						ObjectMem obj = objBase as ObjectMem;
						if (busy && !obj.Used(obj._requestLod))
							continue;

						if (obj.requestLod != obj._requestLod)
						{
							obj.requestCompleteLoaded = false;
							obj.requestLod = obj._requestLod;
							obj.Use();
						}

						if (!obj.Load(this))
							busy = true;

						// to compliete rendering
						obj.lastTick = thread_tick;
						lock (worksList)
						{
							preWorksList.AddLast(obj);
							if (obj.currentLod < 0)
								visibleMap.put(obj, null);
						}
					}
					else
					{
						if (busy)
							continue;
						ObjectColliderMem obj = objBase as ObjectColliderMem;
						if (obj.currentLod < 0)
						{
							obj.Load(this);
							visibleMap.put(obj, null);
							// to complete rendering
							obj.lastTick = thread_tick;
						}
					}
					if (!threadRun)
					{
						return;
					}
					if (DeltaTicks(Environment.TickCount, start_thread_tick) > 1000)
					{
						break;
					}
				}
			}

			// Loads queued this step move to worksList in one batch, in priority order, only after
			// native textures finish.
			renderListThread.Sort(objectMemComparer);
			threadWaitLoadingNativeTextures(this);
			// updating in order above
			lock (worksList)
			{
				while (preWorksList.Count > 0)
				{
					var node = preWorksList.First;
					preWorksList.RemoveFirst();
					worksList.AddLast(node);
				}
			}
			toRenderListBuf();

			// This step's duration sets the next step's tick window.
			thread_last_delta_tick = DeltaTicks(Environment.TickCount, thread_tick);
		}
		catch (System.Exception e)
		{
            // Errors are printed on this thread and also logged on the main thread through the
            // dispatcher.
            Console.WriteLine("SceneBuilder thread: {0}", e.ToString());
            UnityDispatcher.BeginInvoke(() => { DebugConsole.Log("SceneBuilder thread: {0}", e.ToString()); });
        }
	}

	/// <summary>
	/// The loop waits until this builder is the only thread registered in the guard, then runs
	/// steps until threadRun is cleared. It then frees native textures, the shared file and
	/// storage.
	/// </summary>
	private void threadLoop()
	{
		FixDetachThreadAndroidPlayer431();

		while (threadRun)
		{
			bool is_not_last_builder;
			lock (thread_SceneBuilderGuard)
			{
				is_not_last_builder = thread_SceneBuilderGuard.size() > 1;
			}
			if (is_not_last_builder)
			{
				Thread.Sleep(30); // right way
			}
			else
			{
				break;
			}
		}
		while (threadRun)
		{
			threadStepN();
		}

		// Cleanup errors are swallowed so the guard removal and thread = null always run;
		// threadStop polls for that null.
		try
		{
			SceneBuilder_CancelDXTTextures();

			foreach (TextureMem texture in textures)
			{
				if (texture.native != IntPtr.Zero)
				{
					SceneBuilder_DeleteTexture(texture.native);
					texture.native = IntPtr.Zero;
				}
			}

			if (sharedFileStream != null)
			{
				try
				{
					sharedFileName = null;
					sharedFileStream.Close();
					sharedFileStream = null;
				}
				catch
				{
				}
			}

			if (storage != null)
			{
				storage.Close();
				storage = null;
			}
		}
		catch
		{
		}
		lock (thread_SceneBuilderGuard)
		{
			thread_SceneBuilderGuard.remove(thread);
		}
		thread = null;
	}

	/// <summary>
	/// The thread is registered before it starts and threadRun is set first, so the loop does not
	/// exit at once.
	/// </summary>
	private void threadStart()
	{
		thread = new Thread(threadLoop);
		lock (thread_SceneBuilderGuard)
		{
			thread_SceneBuilderGuard.put(thread, this);
		}
		threadRun = true;
		thread.IsBackground = true;
		thread.Start();
	}

	/// <summary>
	/// Clears threadRun and waits for threadLoop to finish. It then resets the strategy, unloads
	/// visible objects by setting requestLod to -1, and deletes the skybox, materials and
	/// colliders.
	/// </summary>
	private void threadStop()
	{
		if (threadRun)
		{
			threadRun = false;
			while (thread != null)
			{
				Thread.Sleep(10);
			}
		}
		strategy = Strategy.StreamTextures | Strategy.StreamLightMaps | Strategy.StreamFrustum;
		if (visibleMap != null)
		{
			HashMapExt.IEntry entry = visibleMap.nextEntryNoCheck(null);
			while (entry != null)
			{
				object value = entry.getKey();
				entry = visibleMap.nextEntryNoCheck(entry);
				if (value is ObjectMem)
				{
					ObjectMem obj = (ObjectMem)value;
					obj.requestLod = -1;
					obj.Update(this);
				}
			}
		}
		if (sceneDef != null)
		{
			deleteSkyBox(sceneDef.environment.skyBoxTextures_index);
		}
		stopSketch();
		if (materials != null)
		{
			foreach (MaterialMem materialMem in materials)
			{
				materialMem.delete();
			}
		}
		if (colliders != null)
		{
			foreach (ColliderMem colliderMem in colliders)
			{
				colliderMem.delete();
			}
		}
		sceneDef = null;
	}

	// file helper. call from multiple threads synchronized!
	bool getSharedFile(SceneBuilder2 SB, int blob_index, int bufSize, out string entryFileName, out long entryFileOffset)
	{
		// The stream is reopened only when the entry file differs, ignoring case. The load buffer
		// only ever grows, and a bufSize of zero or less leaves it untouched.
		if (SB.storage.GetEntryFileInfo(SB.getBlobPath(blob_index), out entryFileName, out entryFileOffset))
		{
			if (!String.Equals(entryFileName, SB.sharedFileName, StringComparison.InvariantCultureIgnoreCase))
			{
				// helper
				if (SB.sharedFileStream != null)
				{
					SB.sharedFileStream.Close();
					SB.sharedFileStream = null;
				}
				SB.sharedFileStream = File.Open(entryFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				SB.sharedFileName = entryFileName;
			}
			if (bufSize > 0 && (SB.sharedLoadBuf == null || SB.sharedLoadBuf.Length < bufSize))
			{
				SB.sharedLoadBuf = new byte[bufSize];
			}
			return true;
		}
		return false;
	}

	public static void FixDetachThreadAndroidPlayer431()
	{
	}

	public static SceneBuilder2 Instance
	{
		get
		{
			return THIS;
		}
	}

	public bool IsOpened
	{
		get
		{
			return this.storage != null;
		}
	}

	public bool IsSceneLoaded { get; private set; }

	public SceneDef GetSceneDef()
	{
		return sceneDef;
	}

	private Material CreateHighlightMaterialForColor(Color color)
	{
		var material = vib.MaterialBuilder.Instance.Build(vib.MaterialType.Backlighter);
		material.color = color;
		return material;
	}

	public int GetLayersObjectCount ()
	{
		return objectsColliderList.Count;
	}

	public List<ObjectColliderMem> GetAllObjects()
	{
		return objectsColliderList;
	}

	/// <summary>
	/// A type of -1 returns every collider object. Otherwise entries are matched by semantic type
	/// when semantic types exist, else by object type. Null entries are skipped.
	/// </summary>
	public List<ObjectColliderMem> GetLayersObjectList (int type)
	{
		var result = new List<ObjectColliderMem>();
		bool typeAsSemantic = ExistSemanticTypes();
		
		if (objectsColliderList == null)
		{
			return result;
		}

		Func<ObjectColliderMem, bool, int> getType = delegate (ObjectColliderMem obj, bool getTypeAsSemantic) {
			if(getTypeAsSemantic)
				return obj.def.semanticType;
			else
				return (int)obj.def.objectType;
		};

		foreach (ObjectColliderMem obj in objectsColliderList)
		{
			if (obj == null) {}
			else if (type == -1 || type == getType(obj, typeAsSemantic))
			{
				result.Add(obj);
			}
		}

		return result;
	}

	/// <summary>
	/// Uses a linear IndexOf search; the result is -1 when the object or list is null or the object
	/// is absent.
	/// </summary>
	public int GetObjectIndex(ObjectColliderMem obj)
	{
		if (obj != null && this.objectsColliderList != null)
		{
			return this.objectsColliderList.IndexOf(obj);
		}
		return -1;
	}

	/// <summary>
	/// An out-of-range index or a missing list gives null.
	/// </summary>
	public SceneBuilder2.ObjectColliderMem GetObjectColliderMemByIndex(int indx)
	{
		if (this.objectsColliderList != null)
		{
			if (indx >= 0 && indx < objectsColliderList.Count)
			{
				return this.objectsColliderList[indx];
			}
			return null;
		}
		return null;
	}

	public List<long> GetObjectColliderHierarchyChilds(string authoring_tool_id)
	{
		if (sceneProps == null)
		{
			return null;
		}
		return sceneProps.GetHierarchyChilds(authoring_tool_id);
	}

	/// <summary>
	/// The three lists are exchanged rather than copied. The thread publishes its list into
	/// renderListBuf, and fromRenderListBuf on the main thread swaps it into renderList only when
	/// the flag shows new data.
	/// </summary>
	private void toRenderListBuf()
	{
		lock (renderListBufLock)
		{
			var tmp = renderListBuf;
			renderListBuf = renderListThread;
			renderListThread = tmp;
			renderListBufChanged = true;
		}
	}

	private void fromRenderListBuf()
	{
		lock (renderListBufLock)
		{
			if (renderListBufChanged)
			{
				var tmp = renderListBuf;
				renderListBuf = renderList;
				renderList = tmp;
				renderListBufChanged = false;
			}
		}
	}

	private string getBlobPath(int index)
	{
		// A missing definition, missing blobs or out-of-range index all give null.
		if (sceneDef == null || index < 0 || sceneDef.blobs == null || index >= sceneDef.blobs.Count)
		{
			return null;
		}
		return sceneDef.blobs[index].path;
	}

	// object loading begin
	public void Open(vib.Project project)
	{
		// Any scene already open is closed first. An unsupported scene version throws after
		// storage and sceneDef are assigned.
		close();

		vim.Storage storage = null;
		storage = FolderStorage.Open(project.Prj4_FolderPath(), project.Prj4_ViewerScene_DefinitionLocalFileName());
		this.storage = storage;

		if (this.storage == null)
		{
			throw new Exception("failed to open project");
		}
		sceneDef = this.storage.sceneDef;

		if(!vim.SceneDef.IsSupportedVersion(sceneDef.major_version, sceneDef.minor_version)) {
			var message = String.Format("Not supported scene version {0}.{1}", sceneDef.major_version, sceneDef.minor_version);
			DebugConsole.LogError("SceneBuilder2: " + message);
			throw new Exception(message);
		}
	}

	/// <summary>
	/// Drops the definition lists once the Mem tables exist, so no later code may read them from
	/// sceneDef.
	/// </summary>
	private void clearSceneDef()
    {
		// cleaning sceneDef
		sceneDef.tree_objects = null;
		sceneDef.tree_colliders = null;
		sceneDef.objectsCollider = null;
		sceneDef.objectsDescrip = null;
		sceneDef.colliders = null;
		sceneDef.objects = null;
		sceneDef.meshes = null;
		sceneDef.materials = null;
		sceneDef.textures = null;
		sceneDef.lightMaps = null;
		sceneDef.textures_dxt = null;
		sceneDef.textures_pvrtc = null;
	}

	/// <summary>
	/// Scene properties are disposed and the thread stopped before the screenshot, file map,
	/// highlighting and loader are torn down.
	/// </summary>
	private void close()
	{
		if (sceneProps != null)
		{
			sceneProps.Dispose();
			sceneProps = null;
		}
		threadStop();
		if (!VRManager.VRActive)
		{
			renderDeleteScreenshot();
		}
		FileMap_End();
		if (aux.Singleton<ObjectHighlighter>.Instance != null)
		{
			aux.Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
		}
		if (aux.Singleton<SceneLoader>.Instance != null)
		{
			aux.Singleton<SceneLoader>.Instance.Close();
		}
	}

	public void Close()
	{
		close();
		// Clearing THIS makes Instance return null after a full close.
		SceneBuilder2.THIS = null;
	}

	// invoking on mainThread
	private List<TextureDef> selectTexturesDef()
	{
		// The DXT list is used only when the format is DXT and that list is non-empty; otherwise
		// the base textures are used.
		List<TextureDef> texturesDef = this.sceneDef.textures;
		SupportedTextureFormat format = supportedTextureFormat;
		if (format != SupportedTextureFormat.DXT)
		{
			// normal
		}
		else
		{
			if (this.sceneDef.textures_dxt != null && this.sceneDef.textures_dxt.Count > 0)
			{
				texturesDef = this.sceneDef.textures_dxt;
			}
		}
		return texturesDef;
	}

	
	// loading from local files
	public void LoadLocal(vib.Project project)
	{
		// Builds each Mem table with LoadAndCreate, then the root object and environment, then the
		// object lists. It then sets up the work lists, starts the thread and clears the
		// definition lists.
		List<TextureDef> texturesDef = selectTexturesDef();
		textures = new List<TextureMem>(texturesDef.Count);
		int index = 0;
		foreach (TextureDef texDef in texturesDef)
		{
			TextureMem texture = new TextureMem(index++, false, texDef);
			texture.LoadAndCreate();
			textures.Add(texture);
		}
		lightMaps = new List<TextureMem>(sceneDef.lightMaps.Count);
		index = 0;
		foreach (TextureDef lightMap in sceneDef.lightMaps)
		{
			TextureMem texture = new TextureMem(index++, true, lightMap);
			texture.LoadAndCreate();
			lightMaps.Add(texture);
		}
		materials = new List<MaterialMem>(sceneDef.materials.Count);
		foreach (MaterialDef materialDef in sceneDef.materials)
		{
			MaterialMem material = new MaterialMem();
			material.def = materialDef;
			materials.Add(material);
			material.LoadAndCreate();
		}
		meshes = new List<MeshMem>(sceneDef.meshes.Count);
		foreach (MeshDef mesh in sceneDef.meshes)
		{
			MeshMem meshMem = new MeshMem(mesh);
			meshMem.LoadAndCreate();
			meshes.Add(meshMem);
		}
		colliders = new List<ColliderMem>(sceneDef.colliders.Count);
		foreach (ColliderDef collider in sceneDef.colliders)
		{
			ColliderMem colliderMem = new ColliderMem(collider);
			colliderMem.LoadAndCreate();
			colliders.Add(colliderMem);
		}
		GameObject ext = new GameObject(vimRootName, new Type[] {typeof(Scene2)});
		Scene.vimRoot = ext.GetComponent<Scene2>();
		Scene.vimRoot.sceneName = vimRootName;
		applyEnvironment(project);

		objectsList = new List<ObjectMem>(sceneDef.objects.Count);
		foreach (ObjectDef objectDef in sceneDef.objects)
		{
			ObjectMem objectMem = new ObjectMem();
			objectMem.def = objectDef;
			objectMem.LoadAndCreate();
			// Objects that fail creation are dropped, so objectsList indexes need not match
			// sceneDef.objects.
			if (objectMem.isCreated)
			{
				objectsList.Add(objectMem);
				objectMem.InitUseCounter();
			}
		}
		objectsColliderList = new List<ObjectColliderMem>(sceneDef.objectsCollider.Count);
		foreach (vim.ObjectColliderDef objectColliderDef in sceneDef.objectsCollider)
		{
			ObjectColliderMem objectColliderMem = new ObjectColliderMem();
			objectColliderMem.def = objectColliderDef;
			objectColliderMem.LoadAndCreate();
			if (objectColliderMem.isCreated)
			{
				objectsColliderList.Add(objectColliderMem);
				objectColliderMem.InitUseCounter();
			}
		}
		// The three render lists are sized to the object count because they are swapped among
		// themselves.
		preWorksList = new LinkedList<ObjectMem>();
		worksList = new LinkedList<ObjectMem>();
		renderList = new List<ObjectMem>(sceneDef.objects.Count);
		renderListBuf = new List<ObjectMem>(sceneDef.objects.Count);
		renderListThread = new List<ObjectMem>(sceneDef.objects.Count);
		srategyInit();
		threadStep0();
		threadStart();

		// cleaning sceneDef
		clearSceneDef();
	}

	/// <summary>
	/// Builds the same texture, light map, material, mesh and collider tables as LoadLocal, but
	/// without calling LoadAndCreate.
	/// </summary>
	private void createMemTables()
	{
		List<TextureDef> texturesDef = selectTexturesDef();
		textures = new List<TextureMem>(texturesDef.Count);
		int index = 0;
		foreach (TextureDef texDef in texturesDef)
		{
			TextureMem texture = new TextureMem(index++, false, texDef);
			textures.Add(texture);
		}
		lightMaps = new List<TextureMem>(sceneDef.lightMaps.Count);
		index = 0;
		foreach (TextureDef lightMap in sceneDef.lightMaps)
		{
			TextureMem texture = new TextureMem(index++, true, lightMap);
			lightMaps.Add(texture);
		}
		materials = new List<MaterialMem>(sceneDef.materials.Count);
		foreach (MaterialDef materialDef in sceneDef.materials)
		{
			MaterialMem material = new MaterialMem();
			material.def = materialDef;
			materials.Add(material);
		}
		meshes = new List<MeshMem>(sceneDef.meshes.Count);
		foreach (MeshDef mesh in sceneDef.meshes)
		{
			MeshMem meshMem = new MeshMem(mesh);
			meshes.Add(meshMem);
		}
		colliders = new List<ColliderMem>(sceneDef.colliders.Count);
		foreach (ColliderDef collider in sceneDef.colliders)
		{
			ColliderMem colliderMem = new ColliderMem(collider);
			colliders.Add(colliderMem);
		}
	}
}
