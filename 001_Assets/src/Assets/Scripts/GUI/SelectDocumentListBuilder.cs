/*
 * Binds SelectDocumentElementModel items to SelectDocumentElementView rows through
 * ListViewBuilder2 and adds no behaviour of its own.
 */
using UnityEngine;

public class SelectDocumentListBuilder : ListViewBuilder2<SelectDocumentElementModel, SelectDocumentElementView>
{
}
