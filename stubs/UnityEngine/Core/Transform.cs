// Stand-in for UnityEngine's Transform and RectTransform: a parent/children hierarchy with local position,
// rotation and scale; world values are composed through the parents. RectTransform lays out with plain 2D
// anchor math: its local position follows anchoredPosition and the parent rect.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Host;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();

        internal virtual Vector3 GetLocalPosition() => lp;
        internal virtual void SetLocalPosition(Vector3 v) => lp = v;
        internal virtual void CopyLocal(Transform src) { lp = src.lp; lr = src.lr; ls = src.ls; }

        public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Transform parent => parentT;

        public Transform root
        {
            get { Transform t = this; while (t.parentT is not null) t = t.parentT; return t; }
        }

        public Vector3 position
        {
            get => parentT is null ? GetLocalPosition() : parentT.TransformPoint(GetLocalPosition());
            set => SetLocalPosition(parentT is null ? value : parentT.InverseTransformPoint(value));
        }

        public Quaternion rotation
        {
            get => parentT is null ? lr : parentT.rotation * lr;
            set => lr = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentT is null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = GetLocalPosition() + lr * Vector3.Scale(ls, p);
            return parentT is null ? q : parentT.TransformPoint(q);
        }

        /// <summary>
        /// Internal here, so only this stub's own code can call it, unlike Unity, where
        /// InverseTransformPoint is public.
        /// </summary>
        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = (parentT is null ? p : parentT.InverseTransformPoint(p)) - GetLocalPosition();
            q = Quaternion.Inverse(lr) * q;
            return new Vector3(q.x / ls.x, q.y / ls.y, q.z / ls.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(GetLocalPosition(), lr, ls);
                return parentT is null ? m : parentT.localToWorldMatrix * m;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(Vector3 eulers) => Turn(Quaternion.Euler(eulers), Space.Self);
        public void Rotate(float x, float y, float z) => Turn(Quaternion.Euler(x, y, z), Space.Self);
        public void Rotate(float x, float y, float z, Space relativeTo) => Turn(Quaternion.Euler(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Turn(Quaternion.AngleAxis(angle, axis), relativeTo);

        void Turn(Quaternion q, Space relativeTo)
        {
            if (relativeTo == Space.Self) lr = lr * q;
            else rotation = q * rotation;
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool was = gameObject.activeInHierarchy;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr;
                Vector3 s = p is null ? Vector3.one : p.lossyScale;
                ls = new Vector3(ws.x / s.x, ws.y / s.y, ws.z / s.z);
                position = wp;
            }
            if (gameObject.activeInHierarchy != was) Engine.Cascade(gameObject, !was);
        }

        /// <summary>A child by name, or by a path of names ("a/b"), inactive ones included.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.parentT) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>
        /// A transform with no parent always reports 0 in this stub, unlike Unity, which gives its
        /// index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentT is null ? 0 : parentT.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // Reordering a root transform does nothing in this stub, unlike Unity, where it moves
            // the object among the scene's root objects.
            if (parentT is null) return;
            var list = parentT.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>Walks the live child list by index, as Unity does.</summary>
        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < children.Count; i++) yield return children[i];
        }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), pos, size = new Vector2(100f, 100f),
            piv = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 anchoredPosition { get => pos; set => pos = value; }
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 pivot { get => piv; set => piv = value; }

        public Vector2 offsetMin
        {
            get => new Vector2(pos.x - size.x * piv.x, pos.y - size.y * piv.y);
            set { Vector2 max = offsetMax; size = max - value; pos = new Vector2(value.x + size.x * piv.x, value.y + size.y * piv.y); }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(pos.x + size.x * (1f - piv.x), pos.y + size.y * (1f - piv.y));
            set { Vector2 min = offsetMin; size = value - min; pos = new Vector2(min.x + size.x * piv.x, min.y + size.y * piv.y); }
        }

        /// <summary>The parent's rect (empty at the origin when the parent is not a RectTransform).</summary>
        void ParentRect(out Vector2 min, out Vector2 sz)
        {
            if (parentT is RectTransform p) { Vector2 ps = p.Size(); min = new Vector2(-p.piv.x * ps.x, -p.piv.y * ps.y); sz = ps; }
            else { min = Vector2.zero; sz = Vector2.zero; }
        }

        Vector2 Size()
        {
            ParentRect(out _, out Vector2 ps);
            return new Vector2(ps.x * (aMax.x - aMin.x) + size.x, ps.y * (aMax.y - aMin.y) + size.y);
        }

        public Rect rect
        {
            get { Vector2 s = Size(); return new Rect(-piv.x * s.x, -piv.y * s.y, s.x, s.y); }
        }

        Vector2 AnchorRef()
        {
            ParentRect(out Vector2 min, out Vector2 ps);
            return new Vector2(min.x + ps.x * (aMin.x + (aMax.x - aMin.x) * piv.x), min.y + ps.y * (aMin.y + (aMax.y - aMin.y) * piv.y));
        }

        internal override Vector3 GetLocalPosition() { Vector2 a = AnchorRef(); return new Vector3(a.x + pos.x, a.y + pos.y, lp.z); }

        internal override void SetLocalPosition(Vector3 v) { Vector2 a = AnchorRef(); pos = new Vector2(v.x - a.x, v.y - a.y); lp.z = v.z; }

        internal override void CopyLocal(Transform src)
        {
            base.CopyLocal(src);
            if (src is RectTransform r) { aMin = r.aMin; aMax = r.aMax; pos = r.pos; size = r.size; piv = r.piv; }
        }

        /// <summary>World corners: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // This stub does not check the array, so a null or shorter-than-four array throws
            // here, unlike Unity, which logs an error and returns without writing.
            Vector2 s = Size();
            float x0 = -piv.x * s.x, y0 = -piv.y * s.y, x1 = x0 + s.x, y1 = y0 + s.y;
            fourCornersArray[0] = TransformPoint(new Vector3(x0, y0, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(x0, y1, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(x1, y1, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }
    }
}
