/*
 * Passes a named light preset: an animation clip plus the start and end frames to use.
 */
using System;
using UnityEngine;

[Serializable]
public class LightPresetSettings
{
    public string name = string.Empty;
    public AnimationClip clip;
    public int frameStart;
    public int frameEnd;
}

public class SetLightPresetEvent : EventBase<SetLightPresetEvent>
{
    public LightPresetSettings preset;
}
