/*
 * Binds SheetImportElementModel items to SheetImportElementView rows through
 * ReusableItemController5.
 */
using UnityEngine;
using UnityEngine.Assertions;
using iGUI;
using aux;
using ui5;
using vib.Engine;

public class SheetImportListBuilder : ReusableItemController5<SheetImportElementModel, SheetImportElementView>
{
}
