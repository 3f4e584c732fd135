/*
 * Adds a single checkbox row to the game's storage menu, showing and setting whether employees may
 * use the opened storage. Show maps the storage entity to a StorageRef, builds the row on first
 * use and sets the checkbox from StoragePermissions. OnValueChanged writes the user's choice back
 * under the current storage's GUID. The row and the current storage live in static fields, so one
 * row serves every opening of the menu.
 */
using System ;
using Il2CppScheduleOne.ObjectScripts ;
using Il2CppScheduleOne.Management ;
using Il2CppScheduleOne.Storage ;
using Il2CppScheduleOne.UI ;
using Il2CppTMPro ;
using UnityEngine ;
using UnityEngine.UI ;

namespace SmartStorage;

internal static class StorageToggleUI
{
    private static GameObject _row ;
    private static Toggle _toggle ;
    private static TextMeshProUGUI _label ;
    private static StorageRef _current ;
    /// <summary>
    /// Set while the checkbox is changed from code, so that OnValueChanged ignores that change.
    /// </summary>
    private static bool _updating ;
    /// <summary>
    /// True once the row has been built.
    /// </summary>
    internal static bool NativeOk { get { return _row != null ; } }
    internal static StorageRef Current { get { return _current ; } }

    internal static void Show(StorageMenu menu, StorageEntity entity)
    {
        if (menu == null || entity == null) return ;

        StorageRef mapped ;
        // A storage that cannot be mapped clears the current storage and hides the row, so the
        // checkbox cannot act on the storage shown before.
        if (!StorageIndex.TryMapStorageEntity(entity, out mapped))
        {
            _current = null ;
            if (_row != null) _row.SetActive(false) ;
            return ;
        }

        _current = mapped ;
        if (!EnsureRow(menu))
        {
            if (_row != null) _row.SetActive(false) ;
            return ;
        }

        if (_row != null) _row.SetActive(true) ;

        // Read on every opening, because the same row is reused for different storages.
        bool allowed = StoragePermissions.IsAllowed(mapped.Guid) ;
        try
        {
            _updating = true ;
            _toggle.isOn = allowed ;
        }
        catch { }
        finally { _updating = false ; }
    }

    private static bool EnsureRow(StorageMenu menu)
    {
        try
        {
            // An existing row is reused while it still has a parent. A row whose native object was
            // destroyed fails this check or throws, and a new row is then built.
            if (_row != null && _row.transform != null && _row.transform.parent != null)
                return true ;
        }
        catch { }

        // The row goes into the menu's item container, or else beside the close button container;
        // with neither, no row is made.
        var parent = menu.Container != null
            ? menu.Container
            : menu.CloseButtonContainer != null ? menu.CloseButtonContainer.parent : null ;

        if (parent == null) return false ;

        try
        {
            var rowGo = new GameObject("SmartStorage_ToggleRow") ;
            rowGo.transform.SetParent(parent, false) ;
            rowGo.SetActive(true) ;

            var rowRt = rowGo.AddComponent<RectTransform>() ;
            rowRt.anchorMin = new Vector2(0f, 1f) ;
            rowRt.anchorMax = new Vector2(0f, 1f) ;
            rowRt.pivot = new Vector2(0f, 1f) ;
            // Without a layout group the row is placed by hand: 24 units right of and 100 units
            // below the parent's top-left corner, 360 by 32 in size.
            rowRt.anchoredPosition = new Vector2(24f, -100f) ;
            rowRt.sizeDelta = new Vector2(360f, 32f) ;

            // Under a layout group the group positions the row, so the manual offset is reset and
            // a preferred height of 32 is given instead.
            if (parent.GetComponent<LayoutGroup>() != null)
            {
                var le = rowGo.AddComponent<LayoutElement>() ;
                le.preferredHeight = 32f ;
                le.flexibleWidth = 1f ;
                rowRt.anchoredPosition = Vector2.zero ;
            }

            var bg = new GameObject("Background") ;
            bg.transform.SetParent(rowGo.transform, false) ;
            var bgRt = bg.AddComponent<RectTransform>() ;
            bgRt.anchorMin = new Vector2(0f, 0.5f) ;
            bgRt.anchorMax = new Vector2(0f, 0.5f) ;
            bgRt.pivot = new Vector2(0f, 0.5f) ;
            bgRt.anchoredPosition = new Vector2(4f, 0f) ;
            // The 24-unit box sits 4 units in from the row's left edge, so the label starting at
            // 36 leaves an 8-unit gap after it.
            bgRt.sizeDelta = new Vector2(24f, 24f) ;

            var bgImg = bg.AddComponent<Image>() ;
            bgImg.color = new Color(0.12f, 0.12f, 0.12f, 0.95f) ;
            bgImg.raycastTarget = true ;

            var cm = new GameObject("Checkmark") ;
            cm.transform.SetParent(bg.transform, false) ;
            var cmRt = cm.AddComponent<RectTransform>() ;
            cmRt.anchorMin = new Vector2(0f, 0f) ;
            cmRt.anchorMax = new Vector2(1f, 1f) ;
            cmRt.offsetMin = new Vector2(4f, 4f) ;
            // The checkmark fills the box minus a 4-unit inset on each side.
            cmRt.offsetMax = new Vector2(-4f, -4f) ;

            var cmImg = cm.AddComponent<Image>() ;
            cmImg.color = Color.white ;
            cmImg.raycastTarget = false ;

            // If the built-in checkmark sprite is not found, the image stays a plain white square,
            // which still shows the on state.
            try
            {
                var sprite = Resources.GetBuiltinResource(Il2CppInterop.Runtime.Il2CppType.Of<Sprite>(), "UI/Skin/Checkmark.psd")
                    .TryCast<Sprite>() ;
                if (sprite != null) cmImg.sprite = sprite ;
            }
            catch { }

            var labelGo = new GameObject("Label") ;
            labelGo.transform.SetParent(rowGo.transform, false) ;
            var labelRt = labelGo.AddComponent<RectTransform>() ;
            labelRt.anchorMin = new Vector2(0f, 0f) ;
            labelRt.anchorMax = new Vector2(1f, 1f) ;
            labelRt.offsetMin = new Vector2(36f, 0f) ;
            labelRt.offsetMax = Vector2.zero ;

            var label = labelGo.AddComponent<TextMeshProUGUI>() ;
            try
            {
                // Copies the font of the menu title, or of the subtitle, so the label matches the
                // menu.
                var src = menu.TitleLabel != null ? menu.TitleLabel : menu.SubtitleLabel ;
                if (src != null)
                {
                    label.font = src.font ;
                    label.fontSharedMaterial = src.fontSharedMaterial ;
                }
            }
            catch { }
            label.text = L10n.Get("StorageAccessLabel") ;
            label.fontSize = 18f ;
            label.color = Color.white ;
            label.enableWordWrapping = false ;
            label.raycastTarget = true ;

            var toggle = rowGo.AddComponent<Toggle>() ;
            toggle.targetGraphic = bgImg ;
            toggle.graphic = cmImg ;
            // The Toggle shows or hides the checkmark graphic according to isOn, and no hover or
            // press transition is applied to the box.
            toggle.transition = Selectable.Transition.None ;
            toggle.onValueChanged.AddListener(new System.Action<bool>(OnValueChanged)) ;

            _row = rowGo ;
            _toggle = toggle ;
            _label = label ;
            // Placed last among its siblings, so it draws over earlier children and comes last in
            // a layout group.
            rowGo.transform.SetAsLastSibling() ;
            return true ;
        }
        catch (Exception e)
        {
            Log.Warning("[The Employees Know] Could not create the storage checkbox: " + e.Message) ;
            return false ;
        }
    }

    private static void OnValueChanged(bool allowed)
    {
        // Ignores changes that Show makes.
        if (_updating) return ;
        // Without a mapped storage and its key there is nothing to store the choice under.
        if (_current == null || string.IsNullOrWhiteSpace(_current.Guid)) return ;

        try
        {
            StoragePermissions.SetAllowed(_current.Guid, allowed) ;
            Log.Msg("[The Employees Know] " + (_current.Name ?? "storage") + ": " +
                (allowed ? "employees allowed" : "employees blocked") + ".") ;
        }
        catch (Exception e)
        {
            Log.Warning("[The Employees Know] Could not update the storage permission: " + e.Message) ;
        }
    }
}
