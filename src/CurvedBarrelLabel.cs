/*
 * Bends TextMeshPro glyphs onto a barrel surface whenever the text mesh is rebuilt. Four
 * transforms give an origin and three axes. Each glyph's vertices are mapped to a normalised (u,
 * v), passed through BarrelLabelSurface.Sample with a per-glyph lift, and converted back into
 * label space.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClanholdDecor;

public sealed class CurvedBarrelLabel : MonoBehaviour
{
    public Transform BasisOrigin, BasisX, BasisY, BasisZ;
    TextMeshProUGUI label;
    void OnEnable()
    {
        label = GetComponent<TextMeshProUGUI>();
        label.OnPreRenderText += Bend;
        // Forces a rebuild so the bend takes effect as soon as the component is enabled.
        label.SetVerticesDirty();
    }
    void OnDisable() { if (label) label.OnPreRenderText -= Bend; }
    void Bend(TMP_TextInfo info)
    {
        if (!BasisOrigin || !BasisX || !BasisY || !BasisZ) return;
        var origin = BasisOrigin.position;
        var widthAxis = BasisX.position - origin;
        var heightAxis = BasisY.position - origin;
        var depthAxis = BasisZ.position - origin;
        // If the label's right points against the width axis, u is mirrored so the text does not
        // read backwards.
        var flip = Vector3.Dot(widthAxis, label.transform.right) < 0 ? -1f : 1f;
        for (var i = 0; i < info.characterCount; i++)
        {
            var character = info.characterInfo[i];
            if (!character.isVisible) continue;
            var vertices = info.meshInfo[character.materialReferenceIndex].vertices;
            double left = double.MaxValue, right = double.MinValue,
                bottom = double.MaxValue, top = double.MinValue;
            for (var vertex = 0; vertex < 4; vertex++)
            {
                var point = vertices[character.vertexIndex + vertex];
                // Vertex units are scaled by 0.01 and v is offset by 0.57; for example, y = 10
                // gives v = 0.67.
                var u = flip * point.x * .01;
                var v = .57 + point.y * .01;
                left = Math.Min(left, u);
                right = Math.Max(right, u);
                bottom = Math.Min(bottom, v);
                top = Math.Max(top, v);
            }
            // Lift is computed once from the glyph's bounding box so all four corners share it and
            // the quad keeps its shape.
            var lift = BarrelLabelSurface.GlyphLift(left, right, bottom, top);
            for (var vertex = 0; vertex < 4; vertex++)
            {
                var index = character.vertexIndex + vertex;
                var point = vertices[index];
                var (x, y, z) = BarrelLabelSurface.Sample(flip * point.x * .01, .57 + point.y * .01, lift);
                var world = origin + widthAxis * (float)x + heightAxis * (float)y + depthAxis * (float)z;
                // The vertices are overwritten in place just before rendering, so they must be
                // rebent on every rebuild.
                vertices[index] = label.transform.InverseTransformPoint(world);
            }
        }
    }
}
