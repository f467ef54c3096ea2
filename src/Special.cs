using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace LanternPeddler;

/// <summary>
/// Members take implicit values from their order, so inserting one renumbers those after it.
/// </summary>
internal enum Special
{
    None,
    Lantern,
    Bell,
    Rift,
    Dowser,
    Hourglass,
    Stew,
    Seed,
    Mystery,
    CarePackage,
    Couriers,
    Rekindle,
    LuckyToss,
    Rumor,
    Flask,
    Compass,
    CreditPouch,
    Hush,
    Unlock,
    Polish,
    BorrowedHour,
    Geode,
    Refresh,
}
