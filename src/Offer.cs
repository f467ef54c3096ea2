/*
 * Plain data for one offered thing: kind, item, name, description, price, stock and two icons.
 */
using UnityEngine;

namespace LanternPeddler;

/// <summary>One thing he offers.</summary>
internal sealed class Offer
{
    public Special Kind;
    public Item Item;
    public string Name;
    public string Desc;
    public int Price;
    public int Stock;
    public Texture2D Icon;
    public Sprite ItemIcon;
}
