/*
 * Supplies a fixed tooltip string. When localize is set, which is the default, the string goes
 * through the LocalizationImpl singleton; otherwise it is returned unchanged.
 */
using UnityEngine;

using Daltalia.Localization;
using aux;

public class StaticTooltip : TooltipTrigger
{
    [SerializeField]
    string text;
    [SerializeField]
    bool localize = true;

    public void SetText(string str)
    {
        text = str;
    }
    protected override string GetText()
    {
        if (localize)
        {
            var info = aux.Singleton<LocalizationImpl>.Instance.Localize(text);
            return info;
        }
        return text;
    }
}
