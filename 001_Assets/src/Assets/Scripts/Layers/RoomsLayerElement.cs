/*
 * Room layer entry that shows a title and an optional elevation label, formatting elevation with
 * two decimals, so 3.456 is shown as "3.46".
 */
using UnityEngine;
using UnityEngine.UI;
using ui.common;

namespace layers {
    
    public class RoomsLayerElement : LayerElement {
        [SerializeField] private Element heightLabel;
        [SerializeField] private Element title;
        private string heightFormat = "0.00";

        public void SetElevation(float height) {
            if (heightLabel != null) {
                heightLabel.Title = height.ToString(heightFormat);
            }
        }
        
        protected override void SetTitle(string title) {
            this.title.Title = title;
        }
    }

}
