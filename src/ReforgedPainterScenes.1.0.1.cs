/*
 * Registers the inherited painter behaviour with KSP, creating a new instance whenever any editor
 * or flight scene loads.
 */
using UnityEngine;

namespace ReforgedRedux
{
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class ReforgedPainterEditor : ReforgedPainter
    {
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ReforgedPainterFlight : ReforgedPainter
    {


    }

}
