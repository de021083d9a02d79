/*
 * A generic state machine contract: read or set the state, change it with a success result, or
 * revert it.
 */
using System;

namespace common
{
	/// <summary>
	/// A finite state machine: a current state, the changes between states, and a way back.
	/// </summary>
	public interface IFiniteStateMachine<T>
	{
		event Action<T, T> CurrentStateChanged;

		T CurrentState { get; set; }

		bool ChangeCurrentState(T to);

		bool RevertState();
	}
}
