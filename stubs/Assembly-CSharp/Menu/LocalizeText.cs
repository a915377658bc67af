// Stand-in for the game's LocalizeText and DMOnlyEnableInMultiplayer components, written from the plug-in's calls.
using UnityEngine;

/// <summary>Holds the locale id and its arguments for a label.</summary>
public partial class LocalizeText : MonoBehaviour
{
    public string LocaleID { get; set; }
    public string[] Args { get; set; }
}

/// <summary>Marks a button that the game enables only in multiplayer; the stand-in does nothing with it.</summary>
public partial class DMOnlyEnableInMultiplayer : MonoBehaviour
{
}
