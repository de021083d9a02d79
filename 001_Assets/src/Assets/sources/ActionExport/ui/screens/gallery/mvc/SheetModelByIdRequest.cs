/*
 * Gallery filter request that carries a list of sheet ids and reports when that list is replaced.
 * IsActive is true only for a non-null, non-empty array. Assigning a different array reference
 * raises OnFilterValueChanged; assigning the same reference, or changing its items in place,
 * raises nothing.
 */
using System;

namespace ui.screens.gallery.mvc
{
    public sealed class SheetModelByIdRequest : FilterRequest<GalleryElementModel>
    {
        private string[] _idsThatShouldPassFilter;

        public SheetModelByIdRequest()
        {
        }

        public event Action OnFilterValueChanged;
        public bool IsActive {
            get { return IdsThatShouldPassFilter != null && IdsThatShouldPassFilter.Length > 0; }
        }

        public int OrderID {
            get;
            set;
        }

        public bool MatchFilter(GalleryElementModel model)
        {
            return true;
        }

        public string[] IdsThatShouldPassFilter {
            get { return _idsThatShouldPassFilter; }
            set {
                if (_idsThatShouldPassFilter == value)
                {
                    return;
                }
                _idsThatShouldPassFilter = value;
                if (OnFilterValueChanged != null)
                {
                    OnFilterValueChanged();
                }
            }
        }

    }
}
