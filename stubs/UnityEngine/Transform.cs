// Stand-in for the engine's Transform and RectTransform.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [System.NonSerialized] internal Transform parent0;
        [System.NonSerialized] internal readonly List<Transform> children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent => parent0;
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        internal void Attach(Transform p) { parent0 = p; p.children.Add(this); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            parent0?.children.Remove(this);
            parent0 = null;
            if (p) Attach(p);
            if (worldPositionStays)
            {
                this.position = position; this.rotation = rotation;
                var ps = p ? p.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            gameObject.Wake();
        }
        public Vector3 lossyScale => parent0 ? Vector3.Scale(parent0.lossyScale, localScale) : localScale;
        public Vector3 position
        {
            get => parent0 ? parent0.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent0 ? parent0.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent0 ? parent0.rotation * localRotation : localRotation;
            set => localRotation = parent0 ? Quaternion.Inverse(parent0.rotation) * value : value;
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Matrix4x4 localToWorldMatrix => parent0 ? parent0.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale) : Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (!t) return null; }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f), sizeDelta = new(100, 100);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        /// <summary>
        /// Built from pivot and sizeDelta alone. Anchors and the parent's size are ignored, so
        /// stretched anchors give a different size than in Unity.
        /// </summary>
        public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}
