/*
 * Holds a fixed-length list of boolean flags and reduces them to one combined State, which
 * subclasses define as all-true or any-true. Set changes one flag, reads State before and after,
 * and raises OnStateChanged only when the combined value flips and silent is false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class Flags
{
	public abstract bool State { get; }

	/// <summary>
	/// Starts as an empty delegate, so it can be invoked without a null check.
	/// </summary>
	public event Action<bool> OnStateChanged = delegate { };

	protected List<bool> flags;

	public Flags(int count)
	{
		flags = new List<bool>(count);

		for (var i = 0; i < count; i++)
		{
			flags.Add(false);
		}
	}

	public Flags(params bool[] list)
	{
		flags = new List<bool>(list);
	}

	public void Set(int flagNum, bool flag, bool silent = false)
	{
		if (flagNum >= 0 && flagNum < flags.Count)
		{
			var oldState = State;

			flags[flagNum] = flag;

			var newState = State;

			if (!silent && oldState != newState)
			{
				OnStateChanged(newState);
			}
		}
		else
		{
			// An out-of-range index only logs, and the list is not resized.
			Debug.LogError("flag out of range " + flagNum + " " + flags.Count);
		}
	}
}

public class FlagsAllTrue : Flags
{
	public FlagsAllTrue(int count) : base(count){}

	public FlagsAllTrue(params bool[] list) : base(list){}

	public override bool State
	{
		get
		{
			for (var i = 0; i < flags.Count; i++)
			{
				if (!flags[i])
				{
					return false;
				}
			}
			// An empty list counts as all true.
			return true;
		}
	}
}
	
public class FlagsAnyTrue : Flags
{
	public FlagsAnyTrue(int count) : base(count){}

	public FlagsAnyTrue(params bool[] list) : base(list){}

	public override bool State
	{
		get
		{
			for (var i = 0; i < flags.Count; i++)
			{
				if (flags[i])
				{
					return true;
				}
			}
			// An empty list gives false.
			return false;
		}
	}
}
