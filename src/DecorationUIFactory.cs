/*
 * Builds uGUI objects at runtime and styles them to match what the scene already contains. The
 * font, button sprite, button colors and a plain text material are each resolved on first request
 * and then held in static fields for the rest of the process, so later scene changes don't alter
 * them. Callers create a child RectTransform and then add an Image, text or Button to it. Text
 * gets the cached font plus a cloned material with outline and underlay zeroed, and buttons copy
 * their color block from an existing Button.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class DecorationUIFactory
{
    /// <summary>
    /// SetFloatIfExists and SetColorIfExists skip any of these names the material's shader lacks,
    /// so a font shader without underlay properties still gets the rest applied.
    /// </summary>
    private const string FaceColorShaderProperty = "_FaceColor";
    private const string OutlineWidthShaderProperty = "_OutlineWidth";
    private const string OutlineSoftnessShaderProperty = "_OutlineSoftness";
    private const string OutlineColorShaderProperty = "_OutlineColor";
    private const string UnderlayColorShaderProperty = "_UnderlayColor";
    private const string UnderlayOffsetXShaderProperty = "_UnderlayOffsetX";
    private const string UnderlayOffsetYShaderProperty = "_UnderlayOffsetY";
    private const string UnderlayDilateShaderProperty = "_UnderlayDilate";
    private const string UnderlaySoftnessShaderProperty = "_UnderlaySoftness";
    private const string FaceDilateShaderProperty = "_FaceDilate";
    private const string OutlineKeyword = "OUTLINE_ON";
    private const string UnderlayKeyword = "UNDERLAY_ON";
    private const string UnderlayInnerKeyword = "UNDERLAY_INNER";

    /// <summary>
    /// A null cache means not yet resolved. Unity's overloaded null check treats a destroyed object
    /// as null, so a destroyed cached asset is looked up again on the next call.
    /// </summary>
    private static Sprite buttonSprite;
    private static TMP_FontAsset fontAsset;
    private static Material plainFontMaterial;
    /// <summary>
    /// ColorBlock is a struct, so it is made nullable to tell "not looked up yet" from a looked-up
    /// value.
    /// </summary>
    private static ColorBlock? buttonColors;

    /// <summary>
    /// Color32 bytes map to 0–1 floats, e.g. the overlay's alpha of 166 becomes about 0.65.
    /// </summary>
    public static readonly Color PrimaryTextColor = new Color32(47, 52, 89, 255);
    public static readonly Color SecondaryTextColor = new Color32(82, 88, 132, 255);
    public static readonly Color ButtonTextColor = new Color32(255, 255, 255, 255);
    public static readonly Color WarningTextColor = new Color32(181, 79, 57, 255);
    public static readonly Color PanelColor = new Color32(255, 252, 230, 255);
    public static readonly Color OverlayColor = new Color32(21, 25, 48, 166);

    /// <summary>
    /// Fallback order is cache, the Resources font, the font of any TextMeshProUGUI in the scene,
    /// then the TMP default. If all of these give null, null is returned and nothing is cached, so
    /// the next call searches again.
    /// </summary>
    public static TMP_FontAsset GetFontAsset()
    {
        if (fontAsset != null)
        {
            return fontAsset;
        }

        fontAsset = Resources.Load<TMP_FontAsset>("Fonts/NotoSansTC-Black SDF");
        if (fontAsset != null)
        {
            return fontAsset;
        }

        // Passing true includes inactive objects. Which component is found when several exist is
        // not specified.
        TextMeshProUGUI existingText = Object.FindObjectOfType<TextMeshProUGUI>(true);
        if (existingText != null)
        {
            fontAsset = existingText.font;
        }

        if (fontAsset == null)
        {
            fontAsset = TMP_Settings.defaultFontAsset;
        }

        return fontAsset;
    }

    /// <summary>
    /// The material is cloned so that zeroing effects doesn't change the font asset's shared
    /// material used by other text. When there is no font or no material, null is returned uncached
    /// and a later call retries.
    /// </summary>
    public static Material GetPlainFontMaterial()
    {
        if (plainFontMaterial != null)
        {
            return plainFontMaterial;
        }

        TMP_FontAsset resolvedFontAsset = GetFontAsset();
        Material baseMaterial = resolvedFontAsset != null ? resolvedFontAsset.material : null;
        if (baseMaterial == null)
        {
            return null;
        }

        plainFontMaterial = Object.Instantiate(baseMaterial);
        plainFontMaterial.name = baseMaterial.name + " (Plain UI)";
        ConfigurePlainFontMaterial(plainFontMaterial);
        return plainFontMaterial;
    }

    public static Sprite GetButtonSprite()
    {
        if (buttonSprite != null)
        {
            return buttonSprite;
        }

        // Inactive buttons are included, and the first match in search order wins.
        Button[] existingButtons = Object.FindObjectsOfType<Button>(true);
        foreach (Button existingButton in existingButtons)
        {
            // The pattern match only checks the runtime type, so the explicit != null adds Unity's
            // destroyed-object check.
            if (existingButton.targetGraphic is Image existingImage && existingImage != null && existingImage.sprite != null)
            {
                buttonSprite = existingImage.sprite;
                return buttonSprite;
            }
        }

        // Falls back to Unity's built-in UI sprite when no button in the scene has a sprite.
        buttonSprite = Resources.GetBuiltinResource<Sprite>("UISprite.psd");
        return buttonSprite;
    }

    public static ColorBlock GetButtonColors()
    {
        if (buttonColors.HasValue)
        {
            return buttonColors.Value;
        }

        // Unlike the font and sprite lookups, this search skips inactive objects. The default
        // block is cached when nothing is found, so no later call searches again.
        Button existingButton = Object.FindObjectOfType<Button>();
        buttonColors = existingButton != null ? existingButton.colors : ColorBlock.defaultColorBlock;
        return buttonColors.Value;
    }

    public static RectTransform CreateChildRectTransform(string name, Transform parent)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.layer = 5; // UI layer
        RectTransform rectTransform = gameObject.GetComponent<RectTransform>();
        // Passing false keeps local values instead of preserving the world position, so the new
        // object sits at the parent's local origin.
        rectTransform.SetParent(parent, false);
        rectTransform.localScale = Vector3.one;
        return rectTransform;
    }

    /// <summary>
    /// Checking first means repeated calls on the same object leave a single CanvasRenderer.
    /// </summary>
    public static void EnsureCanvasRenderer(GameObject gameObject)
    {
        if (gameObject.GetComponent<CanvasRenderer>() != null)
        {
            return;
        }

        gameObject.AddComponent<CanvasRenderer>();
    }

    /// <summary>
    /// An existing Image is reused and overwritten. With a null sprite, Simple is used so the color
    /// fills the rect instead of using slicing that has no borders.
    /// </summary>
    public static Image AddImage(GameObject gameObject, Sprite sprite, Color color, bool raycastTarget)
    {
        EnsureCanvasRenderer(gameObject);
        Image image = gameObject.GetComponent<Image>();
        if (image == null)
        {
            image = gameObject.AddComponent<Image>();
        }

        image.sprite = sprite;
        image.color = color;
        image.raycastTarget = raycastTarget;
        image.type = sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        return image;
    }

    /// <summary>
    /// The material is applied before text and color so the mesh is rebuilt with the plain
    /// material. One TextAnchor becomes two TMP alignments; for example LowerRight gives Right and
    /// Bottom.
    /// </summary>
    public static TextMeshProUGUI AddText(GameObject gameObject, string text, int fontSize, TextAnchor alignment, Color color)
    {
        EnsureCanvasRenderer(gameObject);
        TextMeshProUGUI tmp = gameObject.GetComponent<TextMeshProUGUI>();
        if (tmp == null)
        {
            tmp = gameObject.AddComponent<TextMeshProUGUI>();
        }

        ApplyPlainTextMaterial(tmp);
        tmp.text = text;
        tmp.fontSize = fontSize;
        tmp.color = color;
        // Off so the label does not take pointer raycasts meant for an Image or Button behind it.
        tmp.raycastTarget = false;
        tmp.richText = true;
        tmp.enableWordWrapping = true;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.horizontalAlignment = ConvertHorizontalAlignment(alignment);
        tmp.verticalAlignment = ConvertVerticalAlignment(alignment);
        tmp.margin = Vector4.zero;
        return tmp;
    }

    /// <summary>
    /// If no plain material can be built, the component keeps its current material and only the
    /// font is replaced. UpdateMeshPadding recomputes padding for the new material's effect values.
    /// </summary>
    public static void ApplyPlainTextMaterial(TextMeshProUGUI textComponent)
    {
        if (textComponent == null)
        {
            return;
        }

        textComponent.font = GetFontAsset();
        Material plainMaterial = GetPlainFontMaterial();
        if (plainMaterial != null)
        {
            textComponent.fontSharedMaterial = plainMaterial;
        }

        textComponent.enableVertexGradient = false;
        textComponent.UpdateMeshPadding();
    }

    public static void ApplyPlainTextMaterialRecursively(Transform root)
    {
        if (root == null)
        {
            return;
        }

        // Passing true also restyles text on inactive children.
        TextMeshProUGUI[] textComponents = root.GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (TextMeshProUGUI textComponent in textComponents)
        {
            ApplyPlainTextMaterial(textComponent);
        }
    }

    /// <summary>
    /// The center column falls to the default, e.g. UpperCenter gives Center.
    /// </summary>
    private static HorizontalAlignmentOptions ConvertHorizontalAlignment(TextAnchor alignment)
    {
        switch (alignment)
        {
            case TextAnchor.UpperLeft:
            case TextAnchor.MiddleLeft:
            case TextAnchor.LowerLeft:
                return HorizontalAlignmentOptions.Left;
            case TextAnchor.UpperRight:
            case TextAnchor.MiddleRight:
            case TextAnchor.LowerRight:
                return HorizontalAlignmentOptions.Right;
            default:
                return HorizontalAlignmentOptions.Center;
        }
    }

    /// <summary>
    /// The middle row falls to the default, e.g. MiddleLeft gives Middle.
    /// </summary>
    private static VerticalAlignmentOptions ConvertVerticalAlignment(TextAnchor alignment)
    {
        switch (alignment)
        {
            case TextAnchor.UpperLeft:
            case TextAnchor.UpperCenter:
            case TextAnchor.UpperRight:
                return VerticalAlignmentOptions.Top;
            case TextAnchor.LowerLeft:
            case TextAnchor.LowerCenter:
            case TextAnchor.LowerRight:
                return VerticalAlignmentOptions.Bottom;
            default:
                return VerticalAlignmentOptions.Middle;
        }
    }

    /// <summary>
    /// An existing Button is reused. targetGraphic is the Image that the color block tints.
    /// </summary>
    public static Button AddStyledButton(GameObject gameObject, Image targetImage)
    {
        Button button = gameObject.GetComponent<Button>();
        if (button == null)
        {
            button = gameObject.AddComponent<Button>();
        }

        button.targetGraphic = targetImage;
        button.colors = GetButtonColors();
        return button;
    }

    private static void ConfigurePlainFontMaterial(Material material)
    {
        if (material == null)
        {
            return;
        }

        // A white face color lets the text component's own color alone decide the final tint,
        // since TMP multiplies the two.
        SetColorIfExists(material, FaceColorShaderProperty, Color.white);
        SetFloatIfExists(material, FaceDilateShaderProperty, 0f);
        SetFloatIfExists(material, OutlineWidthShaderProperty, 0f);
        SetFloatIfExists(material, OutlineSoftnessShaderProperty, 0f);
        SetColorIfExists(material, OutlineColorShaderProperty, new Color(0f, 0f, 0f, 0f));
        SetColorIfExists(material, UnderlayColorShaderProperty, new Color(0f, 0f, 0f, 0f));
        SetFloatIfExists(material, UnderlayOffsetXShaderProperty, 0f);
        SetFloatIfExists(material, UnderlayOffsetYShaderProperty, 0f);
        SetFloatIfExists(material, UnderlayDilateShaderProperty, 0f);
        SetFloatIfExists(material, UnderlaySoftnessShaderProperty, 0f);
        // Keywords are disabled as well as zeroing the values, because they select shader variants
        // that include the outline and underlay passes.
        material.DisableKeyword(OutlineKeyword);
        material.DisableKeyword(UnderlayKeyword);
        material.DisableKeyword(UnderlayInnerKeyword);
    }

    /// <summary>
    /// The guard lets one configuration serve shaders that declare only some of these properties.
    /// </summary>
    private static void SetFloatIfExists(Material material, string propertyName, float value)
    {
        if (!material.HasProperty(propertyName))
        {
            return;
        }

        material.SetFloat(propertyName, value);
    }

    private static void SetColorIfExists(Material material, string propertyName, Color value)
    {
        if (!material.HasProperty(propertyName))
        {
            return;
        }

        material.SetColor(propertyName, value);
    }
}
