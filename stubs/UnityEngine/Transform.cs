// Stand-in for UnityEngine.Transform and RectTransform: the parent/child tree, sibling order, local and
// world position, rotation and scale, and the UI rectangle (anchors, pivot, size, offsets, corners).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new();

        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value, true);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            Vector3 scale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 parentScale = newParent ? newParent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
            }
            if (newParent && newParent.gameObject.activeInHierarchy && gameObject.activeInHierarchy) Engine.AwakeTree(gameObject);
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        /// <summary>
        /// In this stub a root always reports index 0, and SetSiblingIndex does nothing for it.
        /// Unity orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent ? m_parent.m_children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (!m_parent) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }

        public virtual Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = value;
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 position
        {
            get => m_parent ? m_parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = m_parent ? m_parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => m_parent ? m_parent.rotation * m_localRotation : m_localRotation;
            set => m_localRotation = m_parent ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }

        /// <summary>
        /// Scales are multiplied axis by axis, with no regard to rotation. Unity's lossyScale takes
        /// parent rotations into account, so under a rotated, non-uniformly scaled parent the two
        /// give different values.
        /// </summary>
        public Vector3 lossyScale => m_parent ? Vector3.Scale(m_parent.lossyScale, m_localScale) : m_localScale;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + m_localRotation * Vector3.Scale(m_localScale, point);
            return m_parent ? m_parent.TransformPoint(local) : local;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = m_parent ? m_parent.InverseTransformPoint(point) : point;
            Vector3 unrotated = Quaternion.Inverse(m_localRotation) * (inParent - localPosition);
            return new Vector3(Div(unrotated.x, m_localScale.x), Div(unrotated.y, m_localScale.y), Div(unrotated.z, m_localScale.z));
        }

        /// <summary>Turns the transform by Euler angles about its own axes.</summary>
        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            m_localRotation = m_localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
        }

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 m_anchorMin = new(0.5f, 0.5f);
        private Vector2 m_anchorMax = new(0.5f, 0.5f);
        private Vector2 m_pivot = new(0.5f, 0.5f);
        private Vector2 m_sizeDelta = new(100f, 100f);
        private Vector2 m_anchoredPosition;
        private float m_z;

        public Vector2 anchorMin { get => m_anchorMin; set => m_anchorMin = value; }
        public Vector2 anchorMax { get => m_anchorMax; set => m_anchorMax = value; }
        public Vector2 pivot { get => m_pivot; set => m_pivot = value; }
        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 anchoredPosition { get => m_anchoredPosition; set => m_anchoredPosition = value; }

        private Rect ParentRect => m_parent is RectTransform parentRect ? parentRect.rect : new Rect(0f, 0f, 0f, 0f);

        private bool HasRectParent => m_parent is RectTransform;

        /// <summary>The rectangle in this transform's own space, with the pivot at the origin.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = HasRectParent ? Vector2.Scale(ParentRect.size, m_anchorMax - m_anchorMin) + m_sizeDelta : m_sizeDelta;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where the anchors put the pivot in the parent's rectangle, before anchoredPosition.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                if (!HasRectParent) return Vector2.zero;
                Rect parentRect = ParentRect;
                Vector2 anchor = m_anchorMin + Vector2.Scale(m_anchorMax - m_anchorMin, m_pivot);
                return parentRect.min + Vector2.Scale(parentRect.size, anchor);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 xy = AnchorReference + m_anchoredPosition;
                return new Vector3(xy.x, xy.y, m_z);
            }
            set
            {
                m_anchoredPosition = (Vector2)value - AnchorReference;
                m_z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_sizeDelta -= offset;
                m_anchoredPosition += Vector2.Scale(offset, Vector2.one - m_pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_sizeDelta += offset;
                m_anchoredPosition += Vector2.Scale(offset, m_pivot);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // The array length is not checked here, so an array shorter than four throws. Unity
            // logs an error and returns without writing.
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}
