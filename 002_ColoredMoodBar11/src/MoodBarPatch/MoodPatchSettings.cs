using UnityEngine;
using Verse;

namespace MoodBarPatch
{
    /// <summary>
    /// The order matters: PortraitMode.ShowAll must stay first, because the settings screen checks
    /// for values greater than ShowAll.
    /// </summary>
    public enum MoodLevel
    {
        Extreme,
        Major,
        Minor,
        Neutral,
        Content,
        Happy
    }

    public enum PortraitMode
    {
        ShowAll, //default
        ShowNone,
        ShowOnlyOnMap,
        ShowOnlyOnScreen,
        ShowOnlyBreaking,
        ShowOnlyTroubled,
    }

    public enum HidingMode
    {
        HideAll,
        ShowOnlyName,
        ShowNameAndBox,
        ShowNameBoxPortrait,
    }
}
