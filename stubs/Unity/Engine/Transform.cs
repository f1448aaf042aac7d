// Stand-in for Unity: Transform hierarchy with local position/rotation/scale and world space worked out through the parents.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal readonly List<Transform> children = new();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public Vector3 localPosition { get => localPos; set { localPos = value; Moved(); } }
        public Quaternion localRotation { get => localRot; set { localRot = value.normalized; Moved(); } }
        public Vector3 localScale { get => localScl; set { localScl = value; Moved(); } }
        public bool hasChanged { get; set; }
        internal int version;
        /// <summary>This transform or one below it holds a collider (set once, never cleared), so the physics tracks its moves.</summary>
        internal bool collidersBelow;
        internal void MarkColliders() { for (Transform t = this; t != null && !t.collidersBelow; t = t.parentRaw) t.collidersBelow = true; }
        void Moved() { hasChanged = true; version++; Broad.Moved(this); }
        /// <summary>Changes whenever this transform or a parent moves (the physics caches world shapes by it).</summary>
        internal long ChainVersion() { long v = 0; for (Transform t = this; t != null; t = t.parentRaw) v += t.version + ((long)t.id << 20); return v; }

        public Vector3 position
        {
            get => parentRaw == null ? localPos : parentRaw.TransformPoint(localPos);
            set => localPosition = parentRaw == null ? value : parentRaw.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentRaw == null ? localRot : parentRaw.rotation * localRot;
            set => localRotation = parentRaw == null ? value : Quaternion.Inverse(parentRaw.rotation) * value;
        }
        /// <summary>
        /// Multiplies the local scales along the parent chain component by component and ignores
        /// rotation, while Unity derives lossyScale from the world matrix, so the two differ under
        /// a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => parentRaw == null ? localScl : Vector3.Scale(parentRaw.lossyScale, localScl);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Transform parent { get => parentRaw; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentRaw != null) t = t.parentRaw; return t; } }
        public int childCount => children.Count;
        public Matrix4x4 localToWorldMatrix => parentRaw == null ? Matrix4x4.TRS(localPos, localRot, localScl) : parentRaw.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, localScl);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool w)
        {
            if (p == this || p != null && p.IsChildOf(this)) return;
            if (p is not null && p.destroyed) p = null;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool was = gameObject.activeInHierarchy;
            parentRaw?.children.Remove(this);
            parentRaw = p;
            p?.children.Add(this);
            if (collidersBelow) p?.MarkColliders();
            if (w)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (p != null && gameObject.keptOnLoad) gameObject.keptOnLoad = false;
            Moved();
            bool now = gameObject.activeInHierarchy;
            if (!was && now) PlayerLoop.Activate(gameObject);
            else if (was && !now) PlayerLoop.Deactivate(gameObject);
            hasChanged = true;
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-9f ? a : a / b;

        public Transform GetChild(int i) => children[i];
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in at.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }
        public void DetachChildren() { foreach (Transform c in children.ToArray()) c.SetParent(null, true); }
        /// <summary>
        /// A transform with no parent always reports index 0 here, and SetSiblingIndex below leaves
        /// it in place, whereas Unity orders root objects within their scene and reorders them as
        /// well.
        /// </summary>
        public int GetSiblingIndex() => parentRaw == null ? 0 : parentRaw.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (parentRaw == null) return;
            parentRaw.children.Remove(this);
            parentRaw.children.Insert(Math.Clamp(i, 0, parentRaw.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentRaw) if (t == p) return true;
            return false;
        }
        internal string Path() => parentRaw == null ? name : parentRaw.Path() + "/" + name;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public void GetLocalPositionAndRotation(out Vector3 p, out Quaternion r) { p = localPos; r = localRot; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPos + localRot * Vector3.Scale(localScl, p);
            return parentRaw == null ? q : parentRaw.TransformPoint(q);
        }
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = parentRaw == null ? p : parentRaw.InverseTransformPoint(p);
            Vector3 r = Quaternion.Inverse(localRot) * (q - localPos);
            return new Vector3(Div(r.x, localScl.x), Div(r.y, localScl.y), Div(r.z, localScl.z));
        }
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 p) => rotation * p;
        public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
        public Vector3 InverseTransformDirection(Vector3 p) => Quaternion.Inverse(rotation) * p;
        public Vector3 TransformVector(Vector3 p)
        {
            Vector3 q = localRot * Vector3.Scale(localScl, p);
            return parentRaw == null ? q : parentRaw.TransformVector(q);
        }
        public Vector3 InverseTransformVector(Vector3 p)
        {
            Vector3 q = parentRaw == null ? p : parentRaw.InverseTransformVector(p);
            Vector3 r = Quaternion.Inverse(localRot) * q;
            return new Vector3(Div(r.x, localScl.x), Div(r.y, localScl.y), Div(r.z, localScl.z));
        }

        public void LookAt(Vector3 p) => LookAt(p, Vector3.up);
        public void LookAt(Transform t) => LookAt(t.position, Vector3.up);
        public void LookAt(Vector3 p, Vector3 up)
        {
            Vector3 d = p - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, up);
        }
        public void Rotate(Vector3 e) => Rotate(e, Space.Self);
        public void Rotate(Vector3 e, Space s)
        {
            Quaternion q = Quaternion.Euler(e);
            if (s == Space.Self) localRotation = localRot * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
        public void Rotate(Vector3 a, float d) => Rotate(a, d, Space.Self);
        public void Rotate(Vector3 a, float d, Space s)
        {
            if (s == Space.Self) localRotation = localRot * Quaternion.AngleAxis(d, a);
            else rotation = Quaternion.AngleAxis(d, a) * rotation;
        }
        public void RotateAround(Vector3 p, Vector3 a, float d)
        {
            Quaternion q = Quaternion.AngleAxis(d, a);
            position = p + q * (position - p);
            rotation = q * rotation;
        }
        public void Translate(Vector3 t) => Translate(t, Space.Self);
        public void Translate(Vector3 t, Space s) => position += s == Space.Self ? TransformDirection(t) : t;

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal override void Detached()
        {
            parentRaw?.children.Remove(this);
            parentRaw = null;
        }
    }
}
