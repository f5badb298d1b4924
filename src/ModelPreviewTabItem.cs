/*
 * Shows a detail page for one model in a tabbed menu. Attach stores the model data, an optional
 * preview sprite, the previous tab and the callbacks, then loads the page as the menu's main
 * content. Start fills in the image, the name and a list of detail rows whose contents depend on
 * the model data's runtime type. Name and initial-scale edits are written back to the model data
 * and saved. Opening, deleting and going back all pass through OnBackSelected, which closes the
 * scale keyboard and returns to the previous tab before any callback runs.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class ModelPreviewTabItem : TabItemBase
{
    public Image ModelImage;
    public Text ModelText;
    public ScrollRect DetailList;
    public PRIROVEXInputField ModelTextEdit;
    public GameObject EditButton;
    public Image EditButtonImage;
    public Sprite EditSprite;
    public Sprite AcceptSprite;

    private ITabItem _prevItem;
    private BrunoModelData _modelData;
    private Sprite _exitingSprite;
    private Action _onOpen;
    private Action _onDelete;
    private Action<IPreviewProvider> _onCollection;

    /// <summary>
    /// Kept so that leaving the page can close the scale field's keyboard.
    /// </summary>
    private DetailListItem _initialScale;

    /// <summary>
    /// All fields are set before LoadMainContent so that Start can read them. A null onDelete means
    /// no delete row is added, and OnOpen always invokes onOpen.
    /// </summary>
    public static void Attach(ITabbedMenu menu, BrunoModelData modelData, Sprite exitingSprite, ITabItem prevItem, Action onOpen, Action onDelete = null, Action<IPreviewProvider> onCollection = null)
    {
        ModelPreviewTabItem page = LoadTool<ModelPreviewTabItem>(null, false);
        page._prevItem = prevItem;
        page._modelData = modelData;
        page._exitingSprite = exitingSprite;
        page._onOpen = onOpen;
        page._onDelete = onDelete;
        page._onCollection = onCollection;
        menu.LoadMainContent(page.gameObject);
    }

    private void Start()
    {
        // A supplied sprite skips the preview download.
        if(_exitingSprite != null)
        {
            ModelImage.sprite = _exitingSprite;
        }
        else
        {
            _modelData.DownloadPreview(_DidDownloadPreview);
        }

        ModelText.text = _modelData.DisplayName;

        _LoadContentData();
    }

    private void _DidDownloadPreview(bool success)
    {
        // Only a successful download updates the image, and that work goes through UiDispatcher
        // before touching the UI.
        if(success)
        {
            UnitySingleton<UiDispatcher>.Instance().Dispatch(_SetNewPreview);
        }
    }

    /// <summary>
    /// Reads the whole preview stream and decodes it. A null stream, no bytes or a failed decode
    /// hide the image, and exceptions are logged, so a bad preview does not stop the page.
    /// </summary>
    private void _SetNewPreview()
    {
        try
        {
            using (Stream previewStream = _modelData.PreviewStream)
            {
                if(previewStream != null)
                {
                    // Starts as a 1×1 placeholder that LoadImage resizes to the decoded image.
                    Texture2D preview = new Texture2D(1, 1);
                    byte[] bytes = null;
                    previewStream.ReadAsBytes(out bytes);

                    if(bytes == null || !preview.LoadImage(bytes))
                    {
                        ModelImage.gameObject.SetActive(false);
                    }
                    else
                    {
                        // The sprite covers the whole texture, with its pivot at the bottom-left
                        // corner.
                        ModelImage.sprite = Sprite.Create(preview, new Rect(Vector2.zero, new Vector2(preview.width, preview.height)), Vector2.zero);
                        ModelImage.gameObject.SetActive(true);
                    }
                }
                else
                {
                    ModelImage.gameObject.SetActive(false);
                }
            }
        }
        catch(Exception e)
        {
            Debug.LogException(e);
        }
    }

    private void Update()
    {
        // Temporary models never show the edit button. Other models show it while the name is
        // under the UI raycast or while the edit field is open.
        if(!_modelData.Temporary)
        {
            PRIROVEXRaycastHit? hit = RaycastUtils.RaycastUIRectTransform(ModelText.transform as RectTransform);
            EditButton.SetActive(hit.HasValue || ModelTextEdit.gameObject.activeInHierarchy);
        }
    }
    
    public override bool OnBackSelected()
    {
        // Closes the keyboard first so it does not stay open after the page is left.
        if(_initialScale != null && _initialScale.ScaleField != null)
        {
            _initialScale.ScaleField.CloseKeyboard();
            _initialScale = null;
        }

        _tabMenu.SetMenuIcon(TabMenuIcon.Menu);
        _tabMenu.SelectTab(_prevItem);
        return true;
    }

    public override void OnTabSelected(ITabItem previousTab)
    {
        _tabMenu.SetMenuIcon(TabMenuIcon.Back);
    }

    public void OnOpen()
    {
        // Returns to the previous tab before the open callback runs.
        OnBackSelected();
        _onOpen.Invoke();
    }

    /// <summary>
    /// Stacks rows downwards by adding each row's height to the running total. Rows 40 high are
    /// centred at y −20, then −60, and so on.
    /// </summary>
    private DetailListItem _AddItem(DetailListItem listTemplate, ref float preferredHeight, string header, string valueStr)
    {
        DetailListItem newItem = Instantiate<DetailListItem>(listTemplate);
        newItem.HeaderString = header;
        newItem.ValueString = valueStr;
        newItem.transform.SetParent(DetailList.content, false);
        preferredHeight = preferredHeight + newItem.rectTransform.sizeDelta.y;
        newItem.rectTransform.anchoredPosition = new Vector2(0f, -preferredHeight + newItem.rectTransform.sizeDelta.y / 2f);
        return newItem;
    }

    private void _LoadContentData()
    {
        float currPreferredHeight = 0f;
        DetailListItem listItemTemplate = Resources.Load<DetailListItem>("Prefabs/ModelPreview/DetailListItem");
        
        if(_modelData is WarehouseData)
        {
            WarehouseData whData = _modelData as WarehouseData;
            
            // A collection shows its element count here, while a file shows its readable size.
            // Collections also skip the polygon and material rows.
            _AddItem(listItemTemplate, ref currPreferredHeight, 
                !(whData is WarehouseCollectionData) ? SM.T("File Size", "Size of the given file") : SM.T("Elements", "Indicate the number of elements in a collection"), 
                !(whData is WarehouseCollectionData) ? whData.EntitySizePretty : whData.EntitySize.ToString());
                
            if(!(whData is WarehouseCollectionData))
            {
                _AddItem(listItemTemplate, ref currPreferredHeight, 
                    SM.T("Polygons", "Number of polygons/triangles in a model"), 
                    whData.Polygons.ToString());
                
                _AddItem(listItemTemplate, ref currPreferredHeight, 
                    SM.T("Materials", "Number of materials in a model"), 
                    whData.Materials.ToString());
            }
            
            // A negative count skips the row.
            if(whData.Liked >= 0)
            {
                _AddItem(listItemTemplate, ref currPreferredHeight, 
                    SM.T("Likes", "Number of times this model has been liked on the site"), 
                    whData.Liked.ToString());
            }
            
            if(whData.Popular >= 0)
            {
                _AddItem(listItemTemplate, ref currPreferredHeight, 
                    SM.T("Downloads", "Number of times the model has been downloaded"), 
                    whData.Popular.ToString());
            }
            
            if(!string.IsNullOrEmpty(whData.Author))
            {
                _AddItem(listItemTemplate, ref currPreferredHeight, 
                    SM.T("Author", "The author of the model"), 
                    whData.Author);
            }
        }

        if(_modelData is BrimetoConnectTab.TCPreviewItem)
        {
            BrimetoConnectTab.TCPreviewItem tcData = _modelData as BrimetoConnectTab.TCPreviewItem;


            if(!string.IsNullOrEmpty(tcData.Creator))
            {
                _AddItem(listItemTemplate, ref currPreferredHeight,
                    SM.T("Creator", "The creator of the model"),
                    tcData.Creator);
            }
            
            _AddItem(listItemTemplate, ref currPreferredHeight, 
                SM.T("Size", "File size of the model"), 
                tcData.SizePretty);
            
            _AddItem(listItemTemplate, ref currPreferredHeight, 
                SM.T("Created", "Date the model was created"), 
                tcData.Created.ToShortDateString());
            
            
        }
        
        // The date always comes from LastOpened; only the label changes with the data type.
        _AddItem(listItemTemplate, ref currPreferredHeight, 
            (_modelData is WarehouseData || _modelData is BrimetoConnectTab.TCPreviewItem) ? SM.T("Modified", "Date the model was modified") : SM.T("Opened", "Date the model was opened"), 
            _modelData.LastOpened.ToShortDateString());
        
        // Collections never get a scale row, and TCPreviewItem gets one only when it reports
        // HasInitialScale.
        if(!(_modelData is WarehouseCollectionData) && (!(_modelData is BrimetoConnectTab.TCPreviewItem) || (_modelData as BrimetoConnectTab.TCPreviewItem).HasInitialScale))
        {
            _initialScale = _AddItem(listItemTemplate, ref currPreferredHeight, 
                SM.T("Initial Scale", "The starting scale the model will be loaded at"), 
                string.Empty);

            _initialScale.ShowScale = true;
            _initialScale.ScaleValue = ScaleUtils.GetDenomUI(_modelData.InitialScaleText, 5);
            _initialScale.ScaleChanged += (string newValue) =>
            {
                float newScale = 0;
                // Empty, unparsable or tiny values restore the saved scale. A valid value such as
                // "250" is stored as "1:250" and saved.
                if(newValue.Length == 0 || !float.TryParse(newValue, out newScale) || newScale <= 0.0001f)
                {
                    _initialScale.ScaleValue = ScaleUtils.GetDenomUI(_modelData.InitialScaleText, 5);
                }
                else
                {
                    _modelData.InitialScaleText = "1:" + newScale;
                    DownloadManager.SaveModelData(_modelData);
                }
            };
        }

        if(_onDelete != null)
        {
            // The delete row has no header or value. It is then anchored to the bottom of the
            // content, whatever the other rows are.
            DetailListItem deleteButton = _AddItem(listItemTemplate, ref currPreferredHeight, null, null);
            deleteButton.ButtonString = SM.T("Delete Model", "Action button to delete the specified model");
            deleteButton.ShowButton = true;
            deleteButton.ButtonClicked += _OnDeleteClicked;

            RectTransform deleteButtonRectTrans = deleteButton.rectTransform;
            deleteButtonRectTrans.anchorMin = Vector2.zero;
            deleteButtonRectTrans.anchorMax = Vector2.right;
            deleteButtonRectTrans.anchoredPosition = Vector2.up * deleteButtonRectTrans.sizeDelta.y / 2f;
        }

        // The content grows by at least the viewport height, and the += adds this to its existing
        // size.
        DetailList.content.sizeDelta += new Vector2(0f, Mathf.Max(DetailList.viewport.rect.height, currPreferredHeight));
    }

    private void CollectionPreview_ButtonClicked(IPreviewProvider itemClicked)
    {
        OnBackSelected();
        _onCollection.Invoke(itemClicked);
    }

    private void _OnDeleteClicked()
    {
        // Only the yes answer goes back and then deletes; a no does nothing.
        MessageBoxPanel.ShowYesNo(GetComponentInParent<Canvas>(),
            SM.T("Are you sure you want to delete this model?"), 
            () =>
            {
                OnBackSelected();
                _onDelete.Invoke();
            },
            null);
    }

    public void OnEditModelText()
    {
        // The first call opens the field with the current name and shows the keyboard. The next
        // call accepts the edit, or, if the name is blank or whitespace, restores it, shows a
        // toast and stays in edit mode.
        if(ModelTextEdit.gameObject.activeInHierarchy)
        {
            if(string.IsNullOrEmpty(ModelTextEdit.text?.Trim()))
            {
                ModelTextEdit.text = ModelText.text;
                StatusPanelManager.Toast(SM.T("Model name cannot be empty"), Color.red, 3f);
            }
            else
            {
                ModelTextEdit.gameObject.SetActive(false);
                EditButtonImage.sprite = EditSprite;
                ModelText.text = ModelTextEdit.text;
                _modelData.DisplayName = ModelText.text;
                DownloadManager.SaveModelData(_modelData);
            }
        }
        else
        {
            ModelTextEdit.gameObject.SetActive(true);
            EditButtonImage.sprite = AcceptSprite;
            ModelTextEdit.text = ModelText.text;
            ModelTextEdit.ShowKeyboard();
        }
    }
}
