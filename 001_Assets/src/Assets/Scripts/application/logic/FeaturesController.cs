/*
 * Keeps the current editor screen state and a back stack of earlier states. Setting CurrentState
 * asks every ChangeValidators subscriber for approval. It then pushes the old state when
 * NeedUpdateHistory allows and assigns the new one through CurrentStateWithoutBackup, which raises
 * CurrentStateChanged. RevertState pops the stack until a state passes validation and assigns it
 * without pushing, so going back never grows the stack. The history is cleared whenever the
 * ProjectOpener singleton reports a loaded project.
 */
using common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace application.logic
{
		/// <summary>
		/// Базовый ФСМ для редактора.
		/// </summary>
		public sealed partial class FeaturesController : MonoBehaviour, IFiniteStateMachine<ScreensEnum>
		{
				/// <summary>
				/// Each subscriber acts as a veto: a single false return blocks the change.
				/// </summary>
				public event Func<ScreensEnum, ScreensEnum, bool> ChangeValidators;
				/// <summary>
				/// Same veto rule, applied to whether the state being left is pushed onto history.
				/// </summary>
				public event Func<ScreensEnum, ScreensEnum, bool> UpdateHistoryValidators;
				/// <summary>
				/// Called with the old state first and the new state second, only after _state has
				/// been updated.
				/// </summary>
				public event Action<ScreensEnum, ScreensEnum> CurrentStateChanged;

				private Stack<ScreensEnum> history = new Stack<ScreensEnum>();

				private ScreensEnum _state;

				/// <summary>
				/// Состояние (операция) редактора
				/// </summary>
				public ScreensEnum CurrentState
				{
						get { return _state; }
						set
						{
								if (_state == value)
										return;

								// A rejected change leaves both the state and the history
								// untouched.
								if (!IsChangeValid(_state, value))
										return;

								if (NeedUpdateHistory(_state, value))
										history.Push(_state);

								CurrentStateWithoutBackup = value;
						}
				}

				/// <summary>
				/// Попробовать установить новое состояние FSM
				/// </summary>
				/// <param name="to">новое состояние</param>
				/// <returns>успех смены состояния</returns>
				public bool ChangeCurrentState(ScreensEnum to)
				{
						// The check here only produces the return value and the warning; the
						// setter checks again, so an invalid target still leaves the state
						// unchanged.
						bool result = IsChangeValid(CurrentState, to);

						if (!result)
						{
								Debug.LogWarning("changing is not valid: " + CurrentState + " => " + to);
						}
						CurrentState = to;
						return result;
				}

				/// <summary>
				/// Проверить возможность смены текущего состояния на новое
				/// </summary>
				/// <param name="to">новое состояние</param>
				public bool IsChangeValid(ScreensEnum to)
				{
						return IsChangeValid(CurrentState, to);
				}

				/// <summary>
				/// Проверить возможность смены одного состояния на другое
				/// </summary>
				public bool IsChangeValid(ScreensEnum from, ScreensEnum to)
				{
						// A same-state transition is always invalid, so ChangeCurrentState to the
						// current state returns false and logs a warning.
						if (from == to) 
								return false;
						if (ChangeValidators == null) 
								return true;

						// Walking GetInvocationList sees every subscriber's result; invoking a
						// multicast Func directly would return only the last handler's value.
						foreach (var validator in ChangeValidators.GetInvocationList())
						{
								if (!(bool)validator.DynamicInvoke(from, to))
								{
										return false;
								}
						}

						return true;
				}

				/// <summary>
				/// The fixed exclusions test _state, which is the state being left when this is
				/// called from the setter. Message, modal, progress and navigation-mode screens are
				/// therefore never pushed, so going back skips them.
				/// </summary>
				public bool NeedUpdateHistory(ScreensEnum from, ScreensEnum to)
				{
						if (from == to)
								return false;
						if (_state == ScreensEnum.MEASSAGE_BOX)
								return false;
						if (_state == ScreensEnum.MODAL_BOX)
								return false;
						if (_state == ScreensEnum.MODAL_SCREEN)
								return false;
						if (_state == ScreensEnum.PROGRESS_SCREEN)
								return false;
						if (_state == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN)
								return false;

						if (UpdateHistoryValidators == null)
								return true;

						foreach (var validator in UpdateHistoryValidators.GetInvocationList())
						{
								if (!(bool)validator.DynamicInvoke(from, to))
								{
										return false;
								}
						}

						return true;
				}

				/// <summary>
				/// ставит состояние, которое затем не возвращается по истории
				/// </summary>
				private ScreensEnum CurrentStateWithoutBackup
				{
						// Assigns without touching history; the setter uses it after its push, and
						// RevertState uses it so that reverting never re-pushes the state being
						// left.
						set
						{
								if (_state == value)
										return;

								var old = _state;
								_state = value;
								Debug.LogWarning("Logic changes state: " + old + " => " + _state);

								if (CurrentStateChanged != null)
										CurrentStateChanged(old, _state);
						}
				}

				/// <summary>
				/// выводит в консоль историю действий
				/// </summary>
				private void PrintHistory()
				{
						string msg = "logic hystory:";
						foreach (var item in history)
						{
								msg += "\n    state: " + item;
						}
						Debug.Log(msg);
				}

				/// <summary>
				/// очищает историю
				/// </summary>
				private void ClearHistory()
				{
						history.Clear();
				}

				/// <summary>
				/// Попробовать вернуться к предыдущему состоянию по истории. Если вернулись хотя бы к одному - возвращают true
				/// </summary>
				public bool RevertState()
				{
						// An empty history returns false and changes nothing.
						if (history.Count == 0)
								return false;

						bool changed = false;

						// while FSM can't been changed
						while (!changed)
						{
								// Rejected states are popped and discarded. Example: with history
								// [A, B] and B on top, if B is rejected and A accepted, both are
								// popped, the state becomes A and the history ends empty.
								var prev = history.Pop();
								if (IsChangeValid(CurrentState, prev))
								{
										CurrentStateWithoutBackup = prev;
										changed = true;
								}
								// When every remaining entry is rejected, the result is false and
								// the history ends empty.
								if (!changed && history.Count <= 0)
										return false;
						}
						return true;
				}

				private void Awake()
				{
						// Runs on every project load, so back navigation starts empty for each
						// project.
						aux.Singleton<ProjectOpener>.Instance.AfterLoad += (project) =>
						{
								ClearHistory();
						};
				}
		}
}
