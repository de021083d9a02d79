/*
 * Adds a cancellable, Worker-based build to ListBuilder. Build calls BuildInternal only while
 * BuildWorker is empty. Assigning a Worker subscribes EndWork to its OnEnded event and calls
 * BuildStarted. Clearing it, either through EndWork or CancelBuilding, calls BuildStoped.
 */
using static amazon.lib.RevisionControl;
using UnityEngine;

namespace ui.common
{
    public abstract class AsynchronousListBuilder : ListBuilder
    {
        private Worker _buildWorker;

        public override void Build()
        {
            if (BuildWorker != null)
            {
                return;
            }
            BuildInternal();
        }

        protected abstract void BuildInternal();

        public override void CancelBuilding()
        {
            if (BuildWorker == null)
            {
                return;
            }
            Debug.Log("------------\n" + this + " has been canceled");
            BuildWorker.cancel();
            BuildWorker = null;
        }

        public Worker BuildWorker
        {
            get
            {
                return _buildWorker;
            }
            protected set
            {
                if (_buildWorker == value)
                {
                    return;
                }
                _buildWorker = value;
                if (_buildWorker != null)
                {
                    _buildWorker.OnEnded += EndWork;
                    BuildStarted();
                }
                else
                {
                    BuildStoped();
                }
            }
        }

        private void EndWork(Worker worker)
        {
            // Ignores Workers that are no longer current, such as a cancelled one that ends late,
            // so that it cannot clear its replacement.
            if (BuildWorker != worker)
            {
                return;
            }
            BuildWorker.OnEnded -= EndWork;
            BuildWorker = null;
        }
    }
}
