/*
 * Gives UI controllers a shared static table that maps each ColorScheme to a pair of ColorSets,
 * one for text and one for background. Subclasses read the entry for their serialized colorScheme,
 * which defaults to OnGray.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;


namespace ui
{
    public class SchemeControllerBase : MonoBehaviour
    {
        /// <summary>
        /// Built once by the static constructor and shared by every instance; it holds entries only
        /// for OnGray, OnWhite and OnBlack.
        /// </summary>
        protected static IDictionary<ColorScheme, ColorSchemeData> colorSchemes;
        
        [SerializeField]
        protected ColorScheme colorScheme = ColorScheme.OnGray;
                
        protected class ColorSchemeData
        {
            public ColorSet text;
            public ColorSet background;
        }

        static SchemeControllerBase()
        {
            // OnGray and OnBlack use the same colors for text and background; OnWhite differs only
            // in its first text color.
            colorSchemes = new Dictionary<ColorScheme, ColorSchemeData>()
            {
			    {ColorScheme.OnGray,  new ColorSchemeData {text = new ColorSet(ColorsDef.gb_def,      ColorsDef.gb_over,      ColorsDef.gb_dis),      background = new ColorSet(ColorsDef.gb_def,      ColorsDef.gb_over,      ColorsDef.gb_dis)}},
			    {ColorScheme.OnWhite, new ColorSchemeData {text = new ColorSet(ColorsDef.wb_def_text, ColorsDef.wb_over,      ColorsDef.wb_dis),      background = new ColorSet(ColorsDef.wb_def,      ColorsDef.wb_over,      ColorsDef.wb_dis)}},
                {ColorScheme.OnBlack, new ColorSchemeData {text = new ColorSet(ColorsDef.bb_def,      ColorsDef.bb_over,      ColorsDef.bb_dis),      background = new ColorSet(ColorsDef.bb_def,      ColorsDef.bb_over,      ColorsDef.bb_dis)}},
            };
        }
    }
}
