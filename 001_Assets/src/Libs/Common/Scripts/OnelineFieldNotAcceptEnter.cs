/*
 * Single-line text control without the Return handling that OnelineField adds.
 */
using ui.common;
using UnityEngine;

public class OnelineFieldNotAcceptEnter : ui.text.TextControl
{
    protected override void Awake()
    {
        base.Awake();
        multiline = false;
    }
}
