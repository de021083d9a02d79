/*
 * Registers the inspector-assigned screens as tab screens keyed by list index 0, 1, 2, and so on,
 * after the base Awake has subscribed to header clicks.
 */
using System.Collections.Generic;

using UnityEngine;
using Localization;

namespace ui5
{
    public class StaticAnimatedTabs : AnimatedTabs
    {
        [SerializeField]
        List<TabScreen> screens;

        protected override void Awake()
        {
            base.Awake();

            for (int i = 0; i < screens.Count; i++)
            {
                tabScreens.Add(i,screens[i]);
            }
        }
    }
} // namespace ui5
