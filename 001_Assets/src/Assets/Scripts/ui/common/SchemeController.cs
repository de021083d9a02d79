/*
 * Applies a named color scheme and font scheme to the StyleController on the same object. Each
 * value maps to fixed text and background color sets, or to a font with a size. Because it runs in
 * edit mode, OnValidate pushes inspector changes straight to the controller. A scheme without a
 * mapping leaves the controller unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;

namespace ui.common
{
    [RequireComponent(typeof(StyleController))]
    [ExecuteInEditMode]
    public sealed class SchemeController : MonoBehaviour
    { 
        class ColorSchemeData
        {
            public ColorSet text;
            public ColorSet background;
        }

        /// <summary>
        /// Static and shared by all instances, filled by the constructor.
        /// </summary>
        private static IDictionary<ColorScheme, ColorSchemeData> colorSchemes;

        private StyleController styleController;

        [SerializeField]
        private ColorScheme colorScheme;

        [SerializeField]
        private FontScheme fontScheme;

        /// <summary>
        /// Every instance construction rebuilds the table with the same content. It is filled in a
        /// local dictionary and assigned whole, so the static never holds a partly filled table.
        /// </summary>
        private SchemeController()
        {
            IDictionary<ColorScheme, ColorSchemeData> colorSchemesAux = new Dictionary<ColorScheme, ColorSchemeData>();

            // OnGray uses one color set for both text and background.
            colorSchemesAux.Add(
                ColorScheme.OnGray,
                new ColorSchemeData()
                {
                    text = new ColorSet(
                        ColorsDef.gb_def,
                        ColorsDef.gb_over,
                        ColorsDef.gb_dis),
                    background = new ColorSet(
                        ColorsDef.gb_def,
                        ColorsDef.gb_over,
                        ColorsDef.gb_dis)
                });

            // OnWhite differs from its background only in the default text color.
            colorSchemesAux.Add(
                ColorScheme.OnWhite,
                new ColorSchemeData()
                {
                    text = new ColorSet(
                        ColorsDef.wb_def_text,
                        ColorsDef.wb_over,
                        ColorsDef.wb_dis),
                    background = new ColorSet(
                        ColorsDef.wb_def,
                        ColorsDef.wb_over,
                        ColorsDef.wb_dis)
                });

            colorSchemesAux.Add(
                ColorScheme.OnBlack,
                new ColorSchemeData()
                {
                    text = new ColorSet(
                        ColorsDef.bb_def,
                        ColorsDef.bb_over,
                        ColorsDef.bb_dis),
                    background = new ColorSet(
                        ColorsDef.bb_def,
                        ColorsDef.bb_over,
                        ColorsDef.bb_dis)
                });

            colorSchemes = colorSchemesAux;
        }

        private void Awake()
        {
            styleController = GetComponent<StyleController>();
        }

        private void OnValidate()
        {
            // OnValidate can run before Awake has found the controller; in that case nothing is
            // applied.
            if (styleController == null)
            {
                return;
            }

            SetColorScheme(colorScheme);
            SetFontScheme(fontScheme);
        }

        private void SetColorScheme(ColorScheme scheme)
        {
            var colors = DetermineColors(scheme);

            if (colors == null)
            {
                return;
            }

            styleController.UpdateColors(colors.background, colors.text);
        }

        private void SetFontScheme(FontScheme scheme)
        {
            var fontSettings = DetermineFont(scheme);

            // A null font is the sign of an unmapped scheme from DetermineFont, and it skips the
            // update.
            if (fontSettings.Key == null)
            {
                return;
            }

            styleController.UpdateFont(fontSettings.Key, fontSettings.Value);
        }

        private KeyValuePair<Font, int> DetermineFont(FontScheme scheme)
        {
            switch (scheme)
            {
                case FontScheme.FontLight14:
                    return new KeyValuePair<Font, int>(FontsDef.RobotoLight, FontsDef.FontSize14);
                case FontScheme.FontRegular14:
                    return new KeyValuePair<Font, int>(FontsDef.RobotoRegular, FontsDef.FontSize14);
                case FontScheme.FontMedium13:
                    return new KeyValuePair<Font, int>(FontsDef.RobotoMedium, FontsDef.FontSize13);
            }

            // Unmapped schemes return a null font and size 0.
            return new KeyValuePair<Font, int>(null, 0);
        }

        private ColorSchemeData DetermineColors(ColorScheme scheme)
        {
            // Returns null for an unmapped scheme, which SetColorScheme treats as "leave colors
            // unchanged".
            return colorSchemes.ContainsKey(scheme)?colorSchemes[scheme] : null;
        }
    }
}
