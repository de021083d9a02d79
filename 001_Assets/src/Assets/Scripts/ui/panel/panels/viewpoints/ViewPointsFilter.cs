/*
 * Filters view-point list entries by whether they are original, with the choice driven by a radio
 * group on the same object. Radio selections flow into FilterByType, which stores the value,
 * mirrors it onto the radio group and raises OnFilterByTypeChanged. That event in turn raises
 * OnFilterValueChanged once Start has wired it, and MatchFilter tests each model against the
 * stored choice.
 */
using System;
using aux;
using iGUI;
using UnityEngine;
using ui.common;
using vib;
using vim4;

namespace ui.panel
{
	[ RequireComponent( typeof( RadioGroup ) ) ]
	public sealed class ViewPointsFilter : MonoBehaviour, FilterRequest< ViewPointModel >
	{
		/// <summary>
		/// Values double as radio item ids and are cast both ways: All is 0, Original 1 and Evvirel
		/// 2. None (-1) makes the filter inactive and match nothing.
		/// </summary>
		public enum FilterByTypeEnum : int
		{
			None	= -1,
			All		= 0,
			Original,
			Evvirel,
		}

		FilterByTypeEnum _filterByType = FilterByTypeEnum.None;
		RadioGroup	groupByType;


		#region Events

		public event Action<ViewPointsFilter.FilterByTypeEnum> OnFilterByTypeChanged;
		public event Action OnFilterValueChanged;

		#endregion


		#region Properties

		#region FilterRequest

		public int OrderID
		{
			get; set;
		}

		public bool IsActive
		{
			get
			{
				return FilterByType != FilterByTypeEnum.None;
			}
		}

		public string NoMatchesFoundMessage
		{
			get
			{
				return UserText.NoMatchesFound;
			}
		}

		#endregion

		public bool IsVisible
		{
			get
			{
				return groupByType.Holder.enabled;
			}
			set
			{
				if( IsVisible == value )
					return;

				groupByType.Holder.setEnabled( value );
			}
		}

		/// <summary>
		/// Sets the choice and the radio selection without raising OnFilterByTypeChanged. The field
		/// is written before the radio group, so an echoed selection hits the equality guard.
		/// </summary>
		public FilterByTypeEnum FilterByTypeSilence
		{
			private get
			{
				return _filterByType;
			}
			set
			{
				if( _filterByType == value )
					return;

				_filterByType = value;
				groupByType.SelectedItemId = (int)_filterByType;
			}
		}
		public FilterByTypeEnum FilterByType
		{
			get
			{
				return FilterByTypeSilence;
			}
			set
			{
				if( FilterByTypeSilence == value )
					return;

				FilterByTypeSilence = value;

				if( OnFilterByTypeChanged != null )
					OnFilterByTypeChanged( FilterByTypeSilence );
			}
		}

		#endregion


		#region Private Functions

		void FireOnFilterValueChanged()
		{
			if( OnFilterValueChanged != null )
				OnFilterValueChanged();
		}

		#endregion


		#region MonoBehaviour

		void Awake()
		{
			groupByType = GetComponent< RadioGroup >();
			OrderID = 1;
		}

		void Start()
		{
			groupByType.OnSelectedItemChanged +=
				( RadioGroupItem item ) =>
				{
					FilterByType = (FilterByTypeEnum)item.Id;
				};

			// This first All raises OnFilterByTypeChanged before the next subscription exists, so
			// it does not raise OnFilterValueChanged.
			FilterByType = FilterByTypeEnum.All;

			OnFilterByTypeChanged +=
				( FilterByTypeEnum filterType ) =>
				{
					FireOnFilterValueChanged();
				};
		}

		#endregion


		#region FilterRequest

		public bool MatchFilter( ViewPointModel item )
		{
			if( item == null )
				return false;

			if( FilterByType == FilterByTypeEnum.All )
				return true;

			if( FilterByType == FilterByTypeEnum.Evvirel )
				return !item.IsOriginal;
			
			if( FilterByType == FilterByTypeEnum.Original )
				return item.IsOriginal;

			// Reached only for None or an id outside the enum.
			return false;
		}

		#endregion
	}
}
