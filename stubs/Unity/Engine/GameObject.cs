// Stand-in for UnityEngine (engine core): GameObject, Transform, RectTransform and the scene each object belongs to.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// GameObject.Find only compares each object's name, so a name containing '/' never matches
    /// here. Unity instead treats such a name as a path through the hierarchy.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        bool activeSelfFlag = true;
        Transform tr;

        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
        {
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            tr = rect ? new RectTransform() : new Transform();
            tr.go = this;
            components.Add(tr);
            SetScene(SceneData.Target);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public Scene scene => new Scene(sceneData);
        public bool activeSelf => activeSelfFlag;
        public bool activeInHierarchy => activeSelfFlag && (tr.parent == null || tr.parent.go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfFlag == value) return;
            activeSelfFlag = value;
            Messages.Refresh(this);
        }

        internal void SetActiveRaw(bool value) => activeSelfFlag = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(tr is RectTransform))
            {
                // Swap the plain transform for a RectTransform, keeping its place in the tree.
                var rt = new RectTransform { go = this };
                rt.TakeOver(tr);
                components[0] = rt;
                tr = rt;
                return rt;
            }
            var c = AddRaw(type);
            Messages.Refresh(this);
            return c;
        }

        // Adds a component without sending messages.
        internal Component AddRaw(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            tr.Walk().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        // Calls the method (any access) on every MonoBehaviour of the object.
        public void SendMessage(string methodName)
        {
            foreach (var c in components.OfType<MonoBehaviour>().ToList())
                Messages.Send(c, methodName);
        }

        public static GameObject Find(string name) =>
            Engine.RootObjects.SelectMany(r => r.transform.Walk()).FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        /// <summary>
        /// In this stub a tag that is not defined gives an empty array, unlike Unity, which throws
        /// a UnityException for an undefined tag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Engine.RootObjects.SelectMany(r => r.transform.Walk()).Where(g => g.activeInHierarchy && g.tag == tag).ToArray();

        // Moves the object (with its children) into a scene; roots are listed by their scene.
        internal void SetScene(SceneData s)
        {
            if (tr.parent == null)
            {
                sceneData?.roots.Remove(this);
                s?.roots.Add(this);
            }
            foreach (var g in tr.Walk()) g.sceneData = s;
        }
    }

    public class Transform : Component
    {
        internal Transform parentTr;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTr; set => SetParent(value, true); }
        public Transform root => parentTr == null ? this : parentTr.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetSiblingIndex(int index)
        {
            if (parentTr == null) return;
            parentTr.children.Remove(this);
            parentTr.children.Insert(Math.Min(Math.Max(index, 0), parentTr.children.Count), this);
        }

        // World position from the parent chain (scale and position; rotation is only stored).
        public Vector3 position
        {
            get => parentTr == null ? localPosition : parentTr.position + Vector3.Scale(parentTr.lossyScale, localPosition);
            set => localPosition = parentTr == null ? value : Div(value - parentTr.position, parentTr.lossyScale);
        }
        Vector3 lossyScale => parentTr == null ? localScale : Vector3.Scale(parentTr.lossyScale, localScale);
        /// <summary>
        /// This always gives the local rotation, even when the parent is rotated. In Unity the
        /// world rotation combines the rotations of the whole parent chain.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        static Vector3 Div(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentTr) return;
            var world = position;
            var worldScale = lossyScale;
            if (parentTr != null) parentTr.children.Remove(this);
            else go.sceneData?.roots.Remove(go);
            parentTr = p;
            if (p != null)
            {
                p.children.Add(this);
                foreach (var g in Walk()) g.sceneData = p.go.sceneData;
            }
            else go.sceneData?.roots.Add(go);
            if (worldPositionStays)
            {
                localScale = p == null ? worldScale : Div(worldScale, p.lossyScale);
                position = world;
            }
            Messages.Refresh(go);
        }

        // "a/b" path below this transform.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.go.name == part);
                if (t == null) return null;
            }
            return t;
        }

        // This object and all below it, depth first.
        internal IEnumerable<GameObject> Walk()
        {
            yield return go;
            foreach (var c in children.ToList())
                foreach (var g in c.Walk()) yield return g;
        }

        internal void TakeOver(Transform old)
        {
            parentTr = old.parentTr;
            if (parentTr != null) parentTr.children[parentTr.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c.parentTr = this;
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
        }
    }

    // Plain storage of the layout values.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
    }
}
