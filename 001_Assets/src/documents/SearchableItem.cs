/// <summary>A row of a searchable table (object properties): it is marked when it matches, selected when it is the current match.</summary>
public interface SearchableItem
{
	void HighlightItem();
	void SelectItem();
	bool IsHided();
	DescriptionGroup GetGroupParent();
	float GetYPosition();
	float GetOrder();
}
