/*
 * Fills a drop-down list with the video resolutions and converts between the enumeration and its
 * display text. BuildList adds one item per entry of VideoResolutions, labelled by
 * videoResolutionEnum2string. It selects the item equal to the current setting and passes each
 * item to the optional callback. string2videoResolutionEnum maps a label back to its value.
 */
using System;
using System.Collections;

using iGUI;
using aux;

using settings;

namespace DropDownList
{
    public partial class ResolutionListBuilder : ListBuilder
    {
        public override IEnumerator BuildList<iGUIListItem>(Action<iGUIListItem> actionOnTheItem)
        {
            // Nothing is added until the enumerator is advanced a second time.
            yield return null;
            Paramerters.VideoResolutionEnum current = Singleton<SettingsService>.Instance.CurrentSettings.VideoResolution;

            foreach (Paramerters.VideoResolutionEnum item in VideoResolutions)
            {
                string videoResolutionString = videoResolutionEnum2string(item);
                if ( string.IsNullOrEmpty(videoResolutionString) ) continue;
                // Each item's model holds both the label and the enumeration value.
                iGUIListItem dropDownItem = _dropDownList.addItem(videoResolutionString, new ListItemModel(videoResolutionString, item)) as iGUIListItem;
                // An item that can't be used as iGUIListItem is skipped, so it is neither selected
                // nor passed to the callback.
                if (dropDownItem == null) continue;

                if (item == current)
                {
                    _dropDownList.itemSelected = dropDownItem;
                }

                if(null != actionOnTheItem) actionOnTheItem(dropDownItem);
            }
        }


        #region convert methods

        /// <summary>
        /// Any value without its own case, None included, falls back to the 360p label.
        /// </summary>
        public static string videoResolutionEnum2string(Paramerters.VideoResolutionEnum value)
        {
            switch (value)
            {
                case Paramerters.VideoResolutionEnum.P360: return "640x360 (360p)";
                case Paramerters.VideoResolutionEnum.P480: return "854x480 (480p)";
                case Paramerters.VideoResolutionEnum.P540: return "960x540 (540p)";
                case Paramerters.VideoResolutionEnum.P720: return "1280x720 (720p)";
                case Paramerters.VideoResolutionEnum.P1080: return "1920x1080 (1080p)";
                default: return "640x360 (360p)";
            }
        }


        /// <summary>
        /// Matching ignores case, so "1280X720 (720P)" gives P720. Null, empty or unknown text
        /// gives None. A round trip of None through videoResolutionEnum2string comes back as P360.
        /// </summary>
        public static Paramerters.VideoResolutionEnum string2videoResolutionEnum(string id)
        {
            if (string.IsNullOrEmpty(id))
                return Paramerters.VideoResolutionEnum.None;

            if (id.Equals("854x480 (480p)", StringComparison.OrdinalIgnoreCase))
                return Paramerters.VideoResolutionEnum.P480;

            if (id.Equals("960x540 (540p)", StringComparison.OrdinalIgnoreCase))
                return Paramerters.VideoResolutionEnum.P540;

            if (id.Equals("1280x720 (720p)", StringComparison.OrdinalIgnoreCase))
                return Paramerters.VideoResolutionEnum.P720;

            if (id.Equals("1920x1080 (1080p)", StringComparison.OrdinalIgnoreCase))
                return Paramerters.VideoResolutionEnum.P1080;

            if (id.Equals("640x360 (360p)", StringComparison.OrdinalIgnoreCase))
                return Paramerters.VideoResolutionEnum.P360;

            return Paramerters.VideoResolutionEnum.None;
        }
        #endregion
    }
}
