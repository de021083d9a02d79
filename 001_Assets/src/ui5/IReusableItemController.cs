using System.Collections.Generic;

/// <summary>A list that shows the rows in sight of a list of models, reusing a few pooled views for them.</summary>
public interface IReusableItemController<M>
{
	/// <summary>Only an active list places its rows.</summary>
	bool IsActive { get; set; }

	/// <summary>Shows this list of models (the list keeps the reference: changes show after SetDirty).</summary>
	void LinkList(List<M> pElems);

	/// <summary>Asks to place the rows again (the models or their filter changed).</summary>
	void SetDirty();

	/// <summary>Gives every row's view back to the pool.</summary>
	void Clear();
}
