/*
 * Every frame, disables the scrollbar and its target graphic while its handle size is 1, within
 * 0.0001, and enables them otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Scrollbar))]
public class ScrollBarVisibility : MonoBehaviour
{
	Scrollbar scrollbar;
	void Awake()
	{
		scrollbar = GetComponent<Scrollbar>();
	}

	// Update is called once per frame
	void Update()
	{
        var visibility = Mathf.Abs(scrollbar.size - 1) > 0.0001f;
        scrollbar.enabled = visibility;
        scrollbar.targetGraphic.enabled = visibility;
	}
}
