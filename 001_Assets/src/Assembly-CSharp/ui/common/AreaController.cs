/*
 * Serves as a base for scripts that drive the Area on the same object: Awake caches that Area as
 * Holder through Initialize, and OnValidate fetches it again whenever Holder is still null.
 * Overrides of Initialize need to call the base so that Holder is set.
 */
using UnityEngine;

namespace ui.common
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Area))]
    abstract public class AreaController : MonoBehaviour
    {
        #region Public data

        public Area Holder { get; private set; }

        #endregion

        protected virtual void Awake()
        {
            Initialize();
        }

        protected virtual void Initialize()
        {
            Holder = GetComponent<Area>();
        }

        protected virtual void Start()
        {

        }

        protected virtual void OnEnable()
        {

        }


        protected virtual void OnDisable()
        {

        }

        protected virtual void OnValidate()
        {
            if (Holder == null)
            {
                Initialize();
            }
        }
    }
}
