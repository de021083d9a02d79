/*
 * Adapts an IEnumerable<float> progress routine to the base EnumerableProcess, storing a caption,
 * info text, abort permission, a decision handler and a completion callback on it. When the
 * progress window asks the user something, ProvideUserDecision turns the answer into Abort,
 * Continue or Terminate on the base process. An external confirmation passed with the answer has
 * first say, then the constructor's handler, then a fixed default mapping. The completion callback
 * runs each time the process is disposed.
 */
using System;
using System.Collections.Generic;
using ui.screens;

namespace ui.screens
{
    internal class EnumerableProcessAPI3Wrapper :@async.EnumerableProcess
    {
        /// <summary>
        /// isCloseButtonEnabled becomes IsAbortable. ProgressScreen.Run passes information and
        /// operation in this order.
        /// </summary>
        public EnumerableProcessAPI3Wrapper(IEnumerable<float> process, Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler, Action finishAction, bool isCloseButtonEnabled = true, string information  ="", string operation = ""):
            base(process)
        {
            OnProcessHasFinished = finishAction;
            OnUserMadeDecisionHandler = errorHandler;

            IsAbortable = isCloseButtonEnabled;
            OperationName = operation;
            Information = information;
        }

        protected override void Dispose()
        {
 	        // The finish action runs after the base cleanup, on every call to Dispose.
 	        base.Dispose();
            if (OnProcessHasFinished != null)
                OnProcessHasFinished();
        }

        /// <summary>
        /// внешний обработчик события, когда пользователь закрывает прогресс баром информационное окно с выбором ответа
        /// </summary>
        event Action OnProcessHasFinished;

        /// <summary>
        /// внутрений обработчик события, в этом обработчики можно установить следующее поведение в зависимости от выбора, сделанного пользователем в информационном окне: 
        /// - 'OK' - прервать (Abort) или продолжить (Continue) выполнение операции
        /// - 'Terminate' - выйти (Terminate) или продолжить (Continue)
        /// </summary>
        Func<MessageBoxWindow.UserDecisionEnum, bool> OnUserMadeDecisionHandler;

        public override void ProvideUserDecision(MessageBoxWindow.UserDecisionEnum decision, Func<bool, bool> externalConfirmation)
        {
            UnityEngine.Debug.LogFormat("    {0}\nuser decision: {0}, externalHandler: {1}, internalHandler: {2}", Process, decision, externalConfirmation, OnUserMadeDecisionHandler);

            // if ext function is exist, it has more priority
            if (externalConfirmation != null)
            {
                // The external check only gets yes or no: Ok maps to true, while Cancel and
                // Terminate both map to false. A true result aborts and false continues.
                bool ok = (decision == MessageBoxWindow.UserDecisionEnum.Ok);
                bool dialogProcessThisInternalThis = externalConfirmation(ok);

                if (dialogProcessThisInternalThis)
                {
                    Abort();
                }
                else
                {
                    Continue();
                }
                return;
            }

            if (OnUserMadeDecisionHandler != null)
            {
                // The handler never sees Terminate because it is passed as Ok; the original
                // decision still picks Terminate over Abort when the handler returns true. E.g.
                // Terminate with a handler returning true calls Terminate(), and Cancel with a
                // handler returning false calls Continue().
                var interpretAsTerminate = (decision == MessageBoxWindow.UserDecisionEnum.Terminate);
                var decisionForUserDecisionHandler = (interpretAsTerminate) ? MessageBoxWindow.UserDecisionEnum.Ok : decision;
                var dialogProcessThisInternalThis = OnUserMadeDecisionHandler(decisionForUserDecisionHandler);
                if (dialogProcessThisInternalThis)
                {
                    if (decision == MessageBoxWindow.UserDecisionEnum.Terminate)
                    {
                        Terminate();
                    }
                    else
                    {
                        Abort();
                    }
                }
                else
                {
                    Continue();
                }
                return;
            }

            // With no handler at all, Cancel aborts, Terminate terminates and Ok continues; any
            // other decision value does nothing.
            if (decision == MessageBoxWindow.UserDecisionEnum.Cancel)
            {
                Abort();
            }
            else if (decision == MessageBoxWindow.UserDecisionEnum.Terminate)
            {
                Terminate();
            }
            else if (decision == MessageBoxWindow.UserDecisionEnum.Ok)
            {
                Continue();
            }
        }
    }
}
