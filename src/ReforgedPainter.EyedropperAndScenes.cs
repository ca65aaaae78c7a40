/*
 * Reads the screen colour under a mouse position once the frame has finished rendering, loads it
 * into the colour picker and shows its hex value as a screen message. Two empty subclasses start
 * the same painter in editor and flight scenes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ReforgedRedux
{  
    public partial class ReforgedPainter : MonoBehaviour
    {
        private System.Collections.IEnumerator SamplePixel(Vector3 mousePos)
        {
            // ReadPixels copies from the current render target, so it waits until the frame is
            // fully drawn.
            yield return new WaitForEndOfFrame();

            try
            {
                Texture2D tex = new Texture2D(1, 1, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(mousePos.x, mousePos.y, 1f, 1f), 0, 0);
                tex.Apply(false, false);

                Color picked = tex.GetPixel(0, 0);
                Destroy(tex);

                LoadPickerColour(picked);
                ScreenMessages.PostScreenMessage(Loc.T("#RDX_MsgPickedColour", "Picked #<<1>>", ModuleReforged.HexRGB(picked)), 3f, ScreenMessageStyle.UPPER_CENTER);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ReforgedRedux] eyedropper failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// With false, the addon is created each time the scene loads, not only once.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class ReforgedPainterEditor : ReforgedPainter
    {
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ReforgedPainterFlight : ReforgedPainter
    {
    }
}
