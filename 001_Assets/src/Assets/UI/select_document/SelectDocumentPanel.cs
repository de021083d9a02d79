/*
 * Popup list for choosing one IGotName item, with a search box, a preview image and a select
 * button. Refresh replaces the item models, keeps the current filter state, preselects a given
 * item and resizes the panel. Clicking an item selects it and shows a preview when it wraps a
 * sheet; a double click or the select button hands the chosen item to the callback given to
 * Refresh. Any click outside the container hides the panel.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using aux;
using ui.common;
using System;
using System.Linq;

public class SelectDocumentPanel : MonoBehaviour {
	[SerializeField]
	private Element container;
	[SerializeField]
	private iGUIElement previewContainer;
	[SerializeField]
	private iGUIImage img;
	[SerializeField]
	private SelectDocumentListBuilder listBuilder;
	[SerializeField]
	private Element selectBtn;
	[SerializeField]
	private SimpleFilterViewImpl filterView;

	private FilterImpl<SelectDocumentElementModel> filter = new FilterImpl<SelectDocumentElementModel>();
	[NonSerialized]
	public List<SelectDocumentElementModel> items = new List<SelectDocumentElementModel>();
	private int itemHeight = 48;
	private int selectBtnHeight = 48;
	public SelectDocumentElementModel selected { get; private set; }
	/// <summary>
	/// Case-insensitive substring match on the model's name; an empty query passes every item.
	/// </summary>
	private class FilterRequest : SearchRequest<SelectDocumentElementModel> {
		public FilterRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId) {}
		public override bool MatchFilter(SelectDocumentElementModel item) {
			if (this.StringRequest == string.Empty) {
				return true;
			}else{
				string name = item.name.ToLower();
				string filter = this.StringRequest.ToLower();
				return name.Contains(filter);
			}
		}
	}
	private System.Action<IGotName> OnFinalChoise;
	public System.Action<bool> OnVisibilityChanged;
	public System.Action<Rect> OnPositionChanged;
	public bool Visible{
		set{
			this.container.enabled = value;
			this.listBuilder.IsActive = value;
			if(OnVisibilityChanged != null) OnVisibilityChanged(this.container.enabled);
		}
		get { return this.container.enabled; }
	}
	/// <summary>
	/// Deselects first, then releases and drops the old models; if toSelect is not among the new
	/// items, nothing stays selected.
	/// </summary>
	public void Refresh(List<IGotName> names,IGotName toSelect,Action<IGotName> onSelected){
		this.OnFinalChoise = onSelected;
		SelectModel(null);
		items.ForEach(it=>it.Release());
		items.Clear();
		if(names.Count > 0){
			for(int i = 0; i < names.Count; ++i){
				SelectDocumentElementModel newitem = new SelectDocumentElementModel(names[i]);
				// Captures newitem in each iteration, so every handler reports its own model.
				newitem.OnAreaClicked += (bool doubleClick) => HandleClick(newitem, doubleClick);
				newitem.isFiltered = !filter.PassFilter(newitem);
				items.Add(newitem);
			}
		}
		Select(toSelect);
		listBuilder.SetDirty();
		RefreshHeightAndPosition();
	}
	#region handlers
	private void Awake() {
		this.listBuilder.LinkList(items);
 		this.selectBtn.clickCallback += Done;
 		this.container.OnExternalClick += () => {
			this.Visible = false;
		};
		this.filter.ConnectRequest(new FilterRequest(filterView, 0));
		this.filter.OnFilterChanged += OnFilterChanged;
	}
	#endregion
	private void SelectModel(SelectDocumentElementModel model) {
		if(selected != null){
			selected.ToggleSelected(false);
		}
		this.selected = model;
		if(selected != null){
			selected.ToggleSelected(true);
			SheetFilterWarapper wraper = selected.data as SheetFilterWarapper;
			if(wraper != null){
				ShowPreview(wraper.sheet);
			}
		}
	}
	private void OnFilterChanged(){
		foreach(var item in items){
			item.isFiltered = !filter.PassFilter(item);
		}
		listBuilder.SetDirty();
	}
	/// <summary>
	/// The panel is hidden and the choice reported only when there is both a selection and a
	/// callback; the search text is cleared and the preview texture released in every case.
	/// </summary>
	private void Done(){
		if(selected != null){
			if(OnFinalChoise != null){
				this.Visible = false;
				OnFinalChoise(selected.data);
			}
		}
		filterView.Clear();
		Unload();
	}
	/// <summary>
	/// Panel height is 48 for the search bar, 48 for the button, 48 per item (filtered or not) plus
	/// the preview height, capped at screen height minus 96; for example, 3 items and a 200-unit
	/// preview give 440. The y value centres that height on screen, shifted down by half a margin
	/// (24).
	/// </summary>
	private void RefreshHeightAndPosition(){
		float screeMargin = 48.0f;
		float maxHeight = UnityHelpers.ScreenHeight - 2 * screeMargin;
		float prevH = previewContainer.rect.height;
		float buController = 48.0f;
		float heightToSet = Mathf.Min(buController + selectBtnHeight + itemHeight * items.Count + prevH, maxHeight);
		this.container.setHeight(heightToSet);
		this.container.setY((UnityHelpers.ScreenHeight + screeMargin - heightToSet) / 2);
		if(OnPositionChanged != null) OnPositionChanged(this.container.getAbsoluteRectNonScaled());
	}
	private void Select(IGotName data){
		// Matches by reference to the item passed in to Refresh.
		SelectDocumentElementModel dataModel = items.Find(it=>it.data == data);
		if(dataModel != null){
			SelectModel(dataModel);
		}
	}
	private void HandleClick(SelectDocumentElementModel model,bool doubleClick){
		this.SelectModel(model);
		if(doubleClick){
			Done();
		}
	}
	/// <summary>
	/// Builds an image from the document body and hands the resulting texture to OnTextureLoaded,
	/// which puts it into the preview image.
	/// </summary>
	public void ShowPreview(vib.Project.Document document){
		ProjectHelper.CreateImage(document.Body,true,OnTextureLoaded);
	}
	private void OnTextureLoaded(Texture t){
		TextureCache.RefreshGameObjectTexture(this.img,t,null);
	}
	private void Unload(){
		TextureCache.UnuseTexture(this.img);
	}
}
