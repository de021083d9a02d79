/*
 * Asks billboard handlers to show billboards when true, else hide them.
 */
using UnityEngine;

public class ShowBillboards : EventBase<ShowBillboards>
{
	public bool show;
}
