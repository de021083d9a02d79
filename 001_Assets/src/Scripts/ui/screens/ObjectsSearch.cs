/*
 * Records a FilterObject statistic with the search text, under the "request" key, each time the
 * search field loses focus with a non-empty value; base Start runs first.
 */
using UnityEngine;
using vim;

using ui.text;

public class ObjectsSearchImpl : SimpleFilterViewImpl
{
    protected override void Start()
    {
        base.Start();
                        
        TextField.unFocusCallback += FieldWasUnfocusedHandler;
    }

    private void FieldWasUnfocusedHandler(TextControl field)
    {
        if (string.IsNullOrEmpty(field.Value))
        {
            return;
        }

        vim.Statistics.AddStat(vim.StatActionType.FilterObject, "request", field.Value);          
    }
}
