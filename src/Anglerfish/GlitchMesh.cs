using UnityEngine;
using UnityEngine.UI;

namespace Anglerfish {

// HUD glitch on an image: the slice shifts, colour splits and per-frame fade
// that the text pass in LureHallucination.LateUpdate gives letters, on each
// vertex. Removed, the graphic rebuilds its plain mesh.
public class GlitchMesh : BaseMeshEffect {
  // re-run ModifyMesh for this glitch frame
  public void Refresh() {
    // SetVerticesDirty makes the graphic rebuild its mesh, so ModifyMesh runs again and reads the
    // static glitch values of the current frame.
    if (graphic != null) graphic.SetVerticesDirty();
  }

  public override void ModifyMesh(VertexHelper vh) {
    Canvas rootCanvas = graphic.canvas != null ? graphic.canvas.rootCanvas : null;
    // Overlay canvases convert points with a null camera. Every other render mode needs the root
    // canvas's world camera, or ScreenY01 and ScreenRight give wrong positions.
    Camera cam = rootCanvas != null && rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
      ? rootCanvas.worldCamera : null;
    Vector3 right = LureHallucination.ScreenRight(transform, cam);
    var vert = new UIVertex();
    for (int i = 0; i < vh.currentVertCount; i++) {
      vh.PopulateUIVertex(ref vert, i);
      float tint;
      // Each vertex is sampled at its own height, so an image that spans several slices can shear
      // between them. Letters are shifted whole in the text pass instead.
      float shift = LureHallucination.GlitchShift(LureHallucination.ScreenY01(transform, cam, vert.position), out tint);
      // strongly tinted slices are dimmed to a quarter
      float vAlpha = LureHallucination.glitchFrameAlpha * (tint > 0.85f ? 0.25f : 1f);
      vert.position += right * shift;
      Color32 col = vert.color;
      if (tint > 0.5f) col = tint > 0.7f
        ? new Color32(255, (byte)(col.g / 4), (byte)(col.b / 3), col.a) // red smear
        : new Color32((byte)(col.r / 4), 255, 255, col.a);              // cyan split
      // The fade is applied after the tint, so red and cyan slices fade with the frame as well.
      col.a = (byte)(col.a * vAlpha);
      vert.color = col;
      vh.SetUIVertex(vert, i);
    }
  }
}
}
