/*
 * Displays one row of a sheet import list and forwards its user actions. Refresh copies a
 * SheetImportElementModel into the widgets and keeps that model. While editing, the name and
 * description inputs and the name picker write back into it. Every button only raises one of the
 * view's events, so the owner subscribes to them and calls Refresh again to show any change.
 * Thumbnails are taken from TextureCache when their sprite is empty and are returned through
 * UnuseTextures, which BeforeRelease also calls.
 */
using System;
using UnityEngine;
using UnityEngine.Assertions;
using ui5;
using UnityEngine.UI;
using vib.Engine;
using aux;
using vib;
using Vector2 = UnityEngine.Vector2;

public class SheetImportElementView : MonoBehaviour, IView5
{
    // 基本信息组件
    [SerializeField]
    private RectTransform rect;
    [SerializeField]
    private Toggle5 toggleEditMode;
    [SerializeField]
    private Text nameText;
    [SerializeField]
    private Text stickText;
    [SerializeField]
    private Text descText;

    //编辑模式独有组件
    [SerializeField]
    private InputField nameInputField;
    [SerializeField]
    private InputField descInputField;

    [SerializeField]
    private Button startEditBtn;
    [SerializeField]
    private Button confirmEditBtn;
    [SerializeField]
    private Button cancelEditBtn;

    [SerializeField]
    private ListSelectName selectNameScroll;


    // 是否添加为新图纸
    [SerializeField]
    private Toggle5 toggleExclude;

    [SerializeField]
    private Button excludeBtn;
    [SerializeField]
    private Button includeBtn;

    //被导入的图纸
    [SerializeField]
    private Image regognitionImg;
    [SerializeField]
    private Text nameText2;
    [SerializeField]
    private Button importedImgBtn;

    [SerializeField]
    private Image importedImg;
    [SerializeField]
    private Button rotateBtn;
    [SerializeField]
    private Toggle5 selectedNewToggle;

    // 被挂接的图纸信息
    [SerializeField]
    private Toggle5 toggleEmptyConnection;
    [SerializeField]
    private ColorToggle5 greyBackgroundToggle;
    [SerializeField]
    private UIDocumentPreview oldImg;
    [SerializeField]
    private Text replaceText;
    [SerializeField]
    private Button oldImgBtn;
    [SerializeField]
    private Button disconnectBtn;
    [SerializeField]
    private Button changeConnectionBtn;
    [SerializeField]
    private Toggle5 selectedOldToggle;
    [SerializeField]
    private Image triangleTo; 
    [SerializeField]
    private Button connectBtn;

    /// <summary>
    /// Last model given to Refresh; the input handlers write edits straight into it, so Refresh has
    /// to run before any typing or name selection reaches this view.
    /// </summary>
    SheetImportElementModel model;

    /// <summary>
    /// Each event starts as an empty lambda, so the button handlers can raise it without a null
    /// check.
    /// </summary>
    public event Action OnEdit = () => { };
    public event Action OnEditCancel = () => { };
    public event Action OnEditConfirm = () => { };
    public event Action OnConnectClicked = () => { };
    public event Action OnDisconnectClicked = () => { };
    public event Action OnExcludeClicked = () => { };
    public event Action OnIncludeClicked = () => { };
    public event Action OnImportedDocClicked = () => { };
    public event Action OnOldDocClicked = () => { };
    public event Action OnRotateClicked = () => { };

    /// <summary>
    /// Replaces every event with a fresh empty handler, dropping all subscribers at once so a new
    /// owner can subscribe without earlier handlers still firing.
    /// </summary>
    public void ResetEvents()
    {
        this.OnEdit = () => { };
        this.OnEditCancel = () => { };
        this.OnEditConfirm = () => { };
        this.OnConnectClicked = () => { };
        this.OnDisconnectClicked = () => { };
        this.OnExcludeClicked = () => { };
        this.OnIncludeClicked = () => { };
        this.OnImportedDocClicked = () => { };
        this.OnOldDocClicked = () => { };
        this.OnRotateClicked = () => { };
    }

    /// <summary>
    /// Hooks each button to its event once for the life of the component; ResetEvents clears
    /// subscribers, not these listeners.
    /// </summary>
    void Awake()
    {
        startEditBtn.onClick.AddListener(() =>
        {
            OnEdit();
        });

        cancelEditBtn.onClick.AddListener(() =>
        {
            OnEditCancel();
        });

        confirmEditBtn.onClick.AddListener(() =>
        {
            OnEditConfirm();
        });

        connectBtn.onClick.AddListener(() =>
        {
            OnConnectClicked();
        });

        // Changing an existing connection raises the same event as connecting, so both go through
        // the owner's single connect handler.
        changeConnectionBtn.onClick.AddListener(() =>
        {
            OnConnectClicked();
        });

        disconnectBtn.onClick.AddListener(() =>
        {
            OnDisconnectClicked();
        });

        excludeBtn.onClick.AddListener(() =>
        {
            OnExcludeClicked();
        });

        includeBtn.onClick.AddListener(() =>
        {
            OnIncludeClicked();
        });

        oldImgBtn.onClick.AddListener(() =>
        {
            OnOldDocClicked();
        });

        importedImgBtn.onClick.AddListener(() =>
        {
            OnImportedDocClicked();
        });

        rotateBtn.onClick.AddListener(() =>
        {
            OnRotateClicked();
        });

        // Every keystroke updates the model at once, so the edit buffer survives a Refresh, which
        // writes editingName back into the field.
        this.nameInputField.onValueChanged.AddListener(this.NameVauleChange);
        this.descInputField.onValueChanged.AddListener(this.DescValueChange);

        // The picker is initialised here once, before RefreshNameScroll first fills it.
        this.selectNameScroll.Init();
        this.selectNameScroll.OnSelected += HandleNameSelected;
    }

    /// <summary>
    /// A picked existing sheet fills both name and description from that sheet; any other named
    /// entry sets only the name and leaves the description as it is. Setting the field text also
    /// fires the change listeners, which store the same value in the model again.
    /// </summary>
    void HandleNameSelected(IGotName name)
    {
        if(name is SheetFilterWarapper)
        {
            var doc = (name as SheetFilterWarapper).sheet;
            // A wrapper without a sheet changes nothing.
            if (doc != null)
            {
                this.nameInputField.text = doc.Name();
                model.editingName = this.nameInputField.text;
                this.descInputField.text = doc.GetDescription();
                model.editingDescription = this.descInputField.text;
            }
        }
        else
        {
            this.nameInputField.text = name.nameStr;
            model.editingName = name.nameStr;
        }
    }

    void NameVauleChange(string name)
    {
        model.editingName = name;
    }

    void DescValueChange(string desc)
    {
        model.editingDescription = desc;
    }

    /// <summary>
    /// Places the row by its vertical offset from the top: for y = 120 the anchored position
    /// becomes (0, -120).
    /// </summary>
    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public void Refresh(SheetImportElementModel model)
    {
        this.model = model;

        nameText.text = model.sheetName;
        this.stickText.gameObject.SetActive(!string.IsNullOrEmpty(model.description));
        descText.text = model.description;

        toggleEditMode.SetState(model.isEditing);
        
        // Overwrites the inputs with the model's edit buffer; this also raises their change
        // listeners, which store the same values back.
        nameInputField.text = model.editingName;
        descInputField.text = model.editingDescription;

        RefreshNameScroll();

        // Caption joins name and description, e.g. "A1" and "Ground floor" give "A1 - Ground
        // floor"; with no description only "A1" is shown.
        if (string.IsNullOrEmpty(model.description))
        {
            nameText2.text = model.sheetName;
        }
        else
        {
            nameText2.text = model.sheetName + " - " + model.description;
        }

        // While a rotated image is loading, both thumbnails are released; the first Refresh after
        // loading finishes finds empty sprites and loads them again from the model's paths.
        if (model.isLoadingRotatedImg)
        {
            UnuseTextures();
        }
        else
        {
            // A sprite is created only when empty, so a changed thumbPath is not picked up until
            // the textures have been released first.
            if (importedImg.sprite == null)
            {
                var thumbTex = TextureCache.Use(model.thumbPath) as Texture2D;
                Rect rect;
                // The rect spans the whole texture from its origin, and the zero pivot puts the
                // sprite's pivot at its bottom-left corner.
                rect = new Rect();
                rect.width = thumbTex.width;
                rect.height = thumbTex.height;
                this.importedImg.sprite = Sprite.Create(thumbTex, rect, new Vector2());
            }

            if (regognitionImg.sprite == null)
            {
                var thumbTex = TextureCache.Use(model.thumbPathOCR) as Texture2D;
                Rect rect;
                rect = new Rect();
                rect.width = thumbTex.width;
                rect.height = thumbTex.height;
                this.regognitionImg.sprite = Sprite.Create(thumbTex, rect, new Vector2());
            }
        }

        this.selectedNewToggle.SetState(model.selectedNew);
        this.selectedOldToggle.SetState(model.selectedOld);

        // With no sheet to replace, the empty-connection state is shown, the arrow is hidden and
        // the old preview is cleared.
        var dh = model.doc2Replace;
        toggleEmptyConnection.SetState(dh == null);
        triangleTo.gameObject.SetActive(dh != null);
        if (dh != null)
        {
            this.replaceText.text = DocumentHelper.GetFullName(dh);
            this.oldImg.Refresh(dh);
        }
        else
        {
            this.oldImg.Clear();
        }

        greyBackgroundToggle.SetState(model.isExcluded);
        toggleExclude.SetState(model.isExcluded);

        // Exclusion hides the edit, rotate and connection buttons; the exclude and include buttons
        // are not touched here.
        this.startEditBtn.gameObject.SetActive(!model.isExcluded);
        this.rotateBtn.gameObject.SetActive(!model.isExcluded);
        this.disconnectBtn.gameObject.SetActive(!model.isExcluded);
        this.changeConnectionBtn.gameObject.SetActive(!model.isExcluded);

        // Connecting is offered only when SheetsHelper returns at least one existing sheet and the
        // row is not excluded.
        bool hasOldSheet = SheetsHelper.GetSheets().Count > 0;
        this.connectBtn.gameObject.SetActive(hasOldSheet && !model.isExcluded);
    }

    /// <summary>
    /// Picker visibility follows input focus, but it is frozen while the left mouse button is held.
    /// Pressing on a picker entry takes focus from the input, and this keeps the list from hiding
    /// before the click completes.
    /// </summary>
    void Update()
    {
        if (!Input.GetMouseButton(0))
        {
            this.selectNameScroll.gameObject.SetActive(model.isEditing && this.nameInputField.isFocused);
        }
    }

    /// <summary>
    /// The picker is active only in edit mode, filled with the model's existing sheets wrapped as
    /// SheetFilterWarapper so HandleNameSelected can recognise them; outside edit mode it is
    /// emptied.
    /// </summary>
    void RefreshNameScroll()
    {
        this.selectNameScroll.gameObject.SetActive(model.isEditing && this.nameInputField.isFocused);
        this.selectNameScroll.IsActive = model.isEditing;
        if (model.isEditing)
        {
            this.selectNameScroll.Refresh(model.existingSheets.ConvertAll<IGotName>(m => new SheetFilterWarapper(m)));
        }
        else
        {
            this.selectNameScroll.Clear();
        }
    }

    public void BeforeRelease()
    {
        UnuseTextures();
    }

    /// <summary>
    /// Returns each thumbnail texture to TextureCache, balancing the Use made when its sprite was
    /// created, and clears the sprite so the next Refresh reloads it.
    /// </summary>
    void UnuseTextures()
    {
        if (importedImg.sprite != null)
        {
            TextureCache.UnUse(this.importedImg.sprite.texture);
            importedImg.sprite = null;
        }

        if (regognitionImg.sprite != null)
        {
            TextureCache.UnUse(this.regognitionImg.sprite.texture);
            regognitionImg.sprite = null;
        }
    }
}
