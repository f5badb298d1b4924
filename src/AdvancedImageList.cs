/*
 * Builds a searchable grid of preview items. Awake instantiates an embed prefab as a child and
 * keeps it as the control. LoadData fills the control's content grid one item per frame, and item
 * clicks are re-raised as ItemSelected or InfoSelected. The load runs as a coroutine on
 * UiDispatcher, so this component stops it itself before starting another load and when it is
 * destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

// image with more detail ui
public class AdvancedImageList : MonoBehaviour
{
    /// <summary>
    /// Delegate casts this to IAdvancedImageListDelegate and yields null when the assigned
    /// behaviour does not implement that interface.
    /// </summary>
    public MonoBehaviour DelegateObject;
    public AdvancedImageListItemPreview PreviewTemplate;

	AdvancedImageListEmbed _control;
	public IAdvancedImageListDelegate Delegate { get { return DelegateObject as IAdvancedImageListDelegate; } }
    public AdvancedImageListEmbed Control { get { return _control; } }

    public string HeaderText
    {
        set
        {
            _control.HeaderText.text = value;
            _control.SearchField.placeholder.GetComponent<Text>().text = string.Format(SM.T("Search {0}", "Search the given area"), value);
        }
        get { return _control.HeaderText.text; }
    }
    public string SearchQuery
    {
        set { _control.SearchField.text = value; }
        get { return _control.SearchField.text; }
    }
    public bool HasMoreResults { get; set; }
    public bool ResultsAreSorted { get; set; }
    public event Action<IPreviewProvider> ItemSelected;
    public event Action<IPreviewProvider> InfoSelected;

    void Awake()
    {
        ResultsAreSorted = false;

        // make embed
        var prefObj = GameObject.Instantiate(Resources.Load<GameObject>("Prefabs/AdvancedImageList/Embed"));
        _control = prefObj.GetComponent<AdvancedImageListEmbed>();

        // Hands the embed a back-reference to this list.
        _control.Parent = this;

        // add to scene
        prefObj.transform.SetParent(this.transform, false);

        // set the emission color to black since we're not emitting from this
        var emissionColor = Color.black;
        foreach (var bc in _control.GetComponentsInChildren<ButtonController>())
            bc.SetEmissionColor(emissionColor);

        // A preview template set in the inspector takes precedence; otherwise the one from
        // Resources is used.
        if (PreviewTemplate == null)
            PreviewTemplate = Resources.Load<AdvancedImageListItemPreview>("Prefabs/AdvancedImageList/ItemPreview");
    }

    public void ClearList()
    {
        // Passing true includes inactive previews. The InfoClicked handler is detached only when
        // HasInfo holds, the same test used when it was attached.
        foreach (var itemToDestroy in _control.ContentGrid.GetComponentsInChildren<AdvancedImageListItemPreview>(true))
        {
            itemToDestroy.ButtonClicked -= ItemPreview_ButtonClicked;
            if(itemToDestroy.HasInfo)
                itemToDestroy.InfoClicked -= ItemPreview_InfoClicked;
            Destroy(itemToDestroy.gameObject);
        }

        UiDispatcher.Instance().Dispatch(() => { Resources.UnloadUnusedAssets(); });
    }

    private void OnDestroy()
    {
        if (_activeLoad != null)
        {
            // The coroutine was started on UiDispatcher, not on this object, so destroying this
            // list would not stop it. It is stopped here before the grid is cleared.
            UiDispatcher.Instance().StopCoroutine(_activeLoad);
            _activeLoad = null;
        }
        ClearList();
    }

    Coroutine _activeLoad;
    /// <summary>
    /// Only one load runs at a time. A call made while an earlier load is still adding items
    /// cancels that load. Items it already added stay when appendToPrevious is true and are cleared
    /// when it is false.
    /// </summary>
    public void LoadData(IEnumerable<IPreviewProvider> data, bool appendToPrevious = false, Action<AdvancedImageListItemPreview> onDone = null)
    {
        if (_activeLoad != null)
        {
            UiDispatcher.Instance().StopCoroutine(_activeLoad);
            _activeLoad = null;
        }

        _activeLoad = UiDispatcher.Instance().StartCoroutine(LoadDataImpl(data, appendToPrevious, onDone));
    }

    // sets the results for the list
    IEnumerator LoadDataImpl(IEnumerable<IPreviewProvider> data, bool appendToPrevious, Action<AdvancedImageListItemPreview> onDone)
	{
		if (!appendToPrevious)
			ClearList ();

        // OnResults runs only after this loop finishes, so a cancelled load never reaches it.
        foreach (var item in data)
        {
            if (item == null)
                continue;

            // instantiate the control
            var thumbObj = GameObject.Instantiate<AdvancedImageListItemPreview>(PreviewTemplate);
            thumbObj.SetData(item);
            thumbObj.transform.SetParent(_control.ContentGrid.transform, false);
            thumbObj.ButtonClicked += ItemPreview_ButtonClicked;
            if (thumbObj.HasInfo)
                thumbObj.InfoClicked += ItemPreview_InfoClicked;

            // return instance so they can modify it
            if (onDone != null)
                onDone(thumbObj);
            // Yields after each created preview so a long list spreads over frames. Null entries
            // are skipped without yielding.
            yield return null;
        }

        // now any other changes we need to make
        _control.OnResults();
    }

    void ItemPreview_InfoClicked(IPreviewProvider itemClicked)
    {
        if (InfoSelected != null)
            InfoSelected(itemClicked);
    }

    int _activeIndex = 0;
    /// <summary>
    /// The stored index is the clicked item's position among active PreviewButton components under
    /// the grid, or -1 if none carries that ModelData.
    /// </summary>
    void ItemPreview_ButtonClicked(IPreviewProvider itemClicked)
    {
        // set selected model
        _activeIndex = _control.ContentGrid.GetComponentsInChildren<PreviewButton>().ToList().FindIndex(c => c.ModelData == itemClicked);

        if (ItemSelected != null)
            ItemSelected(itemClicked);
    }

    public int GetActiveIndex()
    {
        return _activeIndex;
    }

    public void SetActiveIndex(int newIndex)
    {
        _activeIndex = newIndex;
    }

    public Sprite GetItemSprite(IPreviewProvider item)
    {
        var itemPreview = GetItemPreview(item);

        if (itemPreview == null)
            return null;

        return itemPreview.PreviewImage.sprite;
    }

    public AdvancedImageListItemPreview GetItemPreview(IPreviewProvider item)
    {
        // Searches all active previews under this object and returns the first whose ModelData
        // matches, or null if none does.
        return GetComponentsInChildren<AdvancedImageListItemPreview>().Where(pb => pb.ModelData == item).FirstOrDefault();
    }
}
