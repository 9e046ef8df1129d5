using System;
using UnityEngine;

/// <summary>
/// One look of a marker skin. Its chance is weight divided by the total weight of the skin's
/// variants.
/// </summary>
[Serializable]
public class DttoFriendSkinVariantDefinition
{
    public Sprite sprite;
    public int weight = 1;
}
