using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws 3D vertical lines on top of the game.
/// Uses OnRenderObject with GL immediate-mode drawing, so no meshes need
/// to be registered as renderable objects — purely code-driven.
/// </summary>
public class BeaconRenderer : MonoBehaviour
{
    public List<Vector3> targets = new List<Vector3>();
    public Color color = new Color(0f, 1f, 0f, 1f);
    public float height = 150f;

    private Material _mat;

    private void OnDestroy()
    {
        if (_mat != null) { Object.Destroy(_mat); _mat = null; }
    }

    private void EnsureMat()
    {
        if (_mat != null) return;
        // Use Hidden/Internal-Colored — a stable shader for GL line drawing.
        Shader sh = Shader.Find("Hidden/Internal-Colored");
        if (sh == null)
        {
            // With no shader, _mat stays null, the lookup repeats every frame and nothing is
            // drawn.
            return;
        }
        _mat = new Material(sh);
        // HideAndDontSave keeps Unity from unloading the material with the scene, so OnDestroy
        // must free it.
        _mat.hideFlags = HideFlags.HideAndDontSave;
        _mat.SetInt("_ZWrite", 0);
        _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        _mat.renderQueue = 5000;
    }

    private void OnRenderObject()
    {
        if (targets == null || targets.Count == 0) return;
        EnsureMat();
        if (_mat == null) return;

        _mat.SetPass(0);
        GL.PushMatrix();
        GL.Begin(GL.LINES);
        GL.Color(color);
        foreach (Vector3 target in targets)
        {
            // With height 150, a target at (10, 0, 5) gets its tip at (10, 150, 5), and the barbs
            // span 6 units on X and Z.
            Vector3 tip = target + new Vector3(0, height, 0);
            GL.Vertex(target); GL.Vertex(tip);
            // Small horizontal barbs so the top reads clearly
            GL.Vertex(tip + new Vector3(-3, 0, 0)); GL.Vertex(tip + new Vector3(3, 0, 0));
            GL.Vertex(tip + new Vector3(0, 0, -3)); GL.Vertex(tip + new Vector3(0, 0, 3));
        }
        GL.End();
        GL.PopMatrix();
    }
}
