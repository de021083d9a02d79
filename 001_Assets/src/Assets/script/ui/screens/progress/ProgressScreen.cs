/*
 * Static entry point for a progress-tracked routine: Run wraps the enumerable with the currently
 * stored caption and info text, queues it on ProgressScreenController and returns what the queue
 * reports. The two properties keep their values between runs and forward changes to the wrapper
 * from the latest Run, so the text can change while that process is shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ui.screens
{
    public static class ProgressScreen
    {
        static string _operationName;
        static string _information;

        public static string OperationName
        {
            get { return _operationName; }
            set
            {
                if (_operationName == value)
                    return;
                _operationName = value;
                if (wrapper != null)
                    wrapper.OperationName = _operationName;
            }
        }
        public static string Information
        {
            get { return _information; }
            set
            {
                if (_information == value)
                    return;
                _information = value;
                if (wrapper != null)
                    wrapper.Information = _information;
            }
        }

        /// <summary>
        /// Holds only the most recent wrapper. Each Run replaces it, so earlier processes no longer
        /// get text updates.
        /// </summary>
        static EnumerableProcessAPI3Wrapper wrapper;

        public static bool Run(IEnumerable<float> enumerable, Func<MessageBoxWindow.UserDecisionEnum, bool> errorHandler, Action finishAction, bool isCloseButtonEnabled = true)
        {
            wrapper = new EnumerableProcessAPI3Wrapper(enumerable, errorHandler, finishAction, isCloseButtonEnabled, Information, OperationName);

            return ProgressScreenController.Instance.QueueProcess(wrapper);
        }
    }
}
