/*
 * Shows an icon above each registered storage's game object while its cheat mode is not Default
 * and the labels setting is on: KeepFluid gets one embedded sprite, and any other non-default mode
 * gets the other. RegisterStorage records the object, the storage and a label height, then
 * UpdateLabel creates, retargets or destroys a child label. MarkDirty only touches a locked set,
 * so it can be called from another thread; DrainDirty applies the queued ids, and RefreshAll
 * reapplies every registered storage. KFKEBillboard on each label turns it toward the main camera
 * every frame and sizes its icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Products;
using UnityEngine;

namespace CheatPP
{
    public static class CheatKFKELabels
    {
        /// <summary>
        /// Gap added above the highest renderer bound when the label height is measured.
        /// </summary>
        private const float LABEL_Y_PAD = 2f;
        /// <summary>
        /// Used when the object has no MeshRenderer children, or when the stored height is missing
        /// or exactly 0.
        /// </summary>
        private const float LABEL_Y_DEFAULT = 18f;
        private const float ICON_SIZE = 2.5f;
        /// <summary>
        /// UpdateLabel finds an existing label by this child name to reuse or destroy it.
        /// </summary>
        private const string LABEL_NAME = "CPP_KFKELabel";
        private static Texture2D s_kfTex;
        private static Texture2D s_keTex;
        private static Sprite s_kfSprite;
        private static Sprite s_keSprite;

        /// <summary>
        /// The three maps are keyed by entity id, and UpdateLabel drops all three entries once the
        /// game object is gone.
        /// </summary>
        private static readonly Dictionary<int, GameObject> s_gos = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, Storage> s_storages = new Dictionary<int, Storage>();
        private static readonly Dictionary<int, float> s_labelY = new Dictionary<int, float>();
        private static readonly object s_dirtyLock = new object();
        /// <summary>
        /// Ids queued by MarkDirty; read and written only under s_dirtyLock.
        /// </summary>
        private static readonly HashSet<int> s_dirtyIds = new HashSet<int>();

        public static void MarkDirty(int entityId)
        {
            lock (s_dirtyLock) { s_dirtyIds.Add(entityId); }
        }

        /// <summary>
        /// Snapshots and clears the queue under the lock, then updates labels outside it, so ids
        /// marked during the updates wait for the next drain; unregistered ids are skipped.
        /// </summary>
        public static void DrainDirty()
        {
            List<int> ids;
            lock (s_dirtyLock)
            {
                if (s_dirtyIds.Count == 0) return;
                ids = new List<int>(s_dirtyIds);
                s_dirtyIds.Clear();
            }
            foreach (int id in ids)
            {
                Storage storage;
                if (s_storages.TryGetValue(id, out storage) && storage != null)
                    UpdateLabel(storage);
            }
        }

        /// <summary>
        /// Forgets registrations without destroying label objects; queued dirty ids stay but are
        /// skipped when drained.
        /// </summary>
        public static void Clear()
        {
            s_gos.Clear();
            s_storages.Clear();
            s_labelY.Clear();
        }

        public static void RefreshAll()
        {
            // Keys are copied first because UpdateLabel can remove entries from s_storages during
            // the loop.
            var ids = new List<int>(s_storages.Keys);
            foreach (int id in ids)
            {
                Storage storage;
                if (s_storages.TryGetValue(id, out storage) && storage != null)
                    UpdateLabel(storage);
            }
        }

        /// <summary>
        /// Returns null when the resource is missing; LoadImage replaces the 2x2 placeholder size
        /// with the PNG's own size.
        /// </summary>
        private static Texture2D LoadEmbeddedPng(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                using (var ms = new MemoryStream())
                {
                    stream.CopyTo(ms);
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    tex.LoadImage(ms.ToArray());
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    return tex;
                }
            }
        }

        private static void EnsureSprites()
        {
            // Once both sprites exist they are reused; a missing resource is retried on every
            // call.
            if (s_kfSprite != null && s_keSprite != null) return;
            if (s_kfTex == null) s_kfTex = LoadEmbeddedPng("CheatPP.Assets.KF.png");
            if (s_keTex == null) s_keTex = LoadEmbeddedPng("CheatPP.Assets.KE.png");
            if (s_kfSprite == null && s_kfTex != null)
                s_kfSprite = Sprite.Create(s_kfTex, new Rect(0, 0, s_kfTex.width, s_kfTex.height), new Vector2(0.5f, 0.5f));
            if (s_keSprite == null && s_keTex != null)
                s_keSprite = Sprite.Create(s_keTex, new Rect(0, 0, s_keTex.width, s_keTex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Returns the top of the highest mesh bound above the object's pivot, plus the pad: pivot
        /// y 10 and highest max y 25 give 15 + 2 = 17.
        /// </summary>
        private static float GetLabelY(GameObject go)
        {
            var renderers = go.GetComponentsInChildren<MeshRenderer>();
            if (renderers.Length == 0) return LABEL_Y_DEFAULT;
            float highest = float.NegativeInfinity;
            foreach (var r in renderers)
                highest = Mathf.Max(highest, r.bounds.max.y);
            return (highest - go.transform.position.y) + LABEL_Y_PAD;
        }

        public static void RegisterStorage(int entityId, GameObject go, Storage storage)
        {
            s_gos[entityId] = go;
            s_storages[entityId] = storage;
            // The height is measured only here, so later changes to the model do not move the
            // label.
            s_labelY[entityId] = GetLabelY(go);
            UpdateLabel(storage);
        }

        public static void UpdateLabel(Storage storage)
        {
            GameObject go;
            // A destroyed Unity object compares equal to null, so a removed game object also drops
            // all three entries.
            if (!s_gos.TryGetValue(storage.Id.Value, out go) || go == null)
            {
                s_gos.Remove(storage.Id.Value);
                s_storages.Remove(storage.Id.Value);
                s_labelY.Remove(storage.Id.Value);
                return;
            }

            // Keeps the latest Storage instance for later DrainDirty and RefreshAll calls.
            s_storages[storage.Id.Value] = storage;
            var mode = storage.CheatMode;
            var existing = go.transform.Find(LABEL_NAME);
            // Default mode or disabled labels remove any existing label; Destroy takes effect at
            // the end of the frame.
            if (mode == Storage.StorageCheatMode.Default || !CheatPPManager.KFKELabelsEnabledStatic)
            {
                if (existing != null) UnityEngine.Object.Destroy(existing.gameObject);
                return;
            }

            EnsureSprites();
            float labelY;
            s_labelY.TryGetValue(storage.Id.Value, out labelY);
            // A missing entry leaves labelY at 0, which falls back to the default.
            if (labelY == 0f) labelY = LABEL_Y_DEFAULT;

            GameObject label;
            SpriteRenderer sr;
            if (existing == null)
            {
                label = new GameObject(LABEL_NAME);
                // Passing false keeps the local position, so the label sits labelY above the pivot
                // in the parent's space.
                label.transform.SetParent(go.transform, false);
                label.transform.localPosition = new Vector3(0f, labelY, 0f);
                label.layer = go.layer;

                var iconGo = new GameObject("CPP_KFKEIcon");
                iconGo.transform.SetParent(label.transform, false);
                iconGo.transform.localPosition = Vector3.zero;
                iconGo.transform.localScale = new Vector3(ICON_SIZE, ICON_SIZE, 1f);
                iconGo.layer = go.layer;
                sr = iconGo.AddComponent<SpriteRenderer>();
                sr.sortingOrder = 1000;

                label.AddComponent<KFKEBillboard>();
            }
            else
            {
                label = existing.gameObject;
                var iconTransform = label.transform.Find("CPP_KFKEIcon");
                sr = iconTransform != null ? iconTransform.GetComponent<SpriteRenderer>() : null;
            }

            // sr is null only when an existing label lacks its icon child or renderer, and then
            // the label is left unchanged.
            if (sr == null) return;
            // A sprite that failed to load is assigned as null, so that icon draws nothing.
            sr.sprite = (mode == Storage.StorageCheatMode.KeepFluid) ? s_kfSprite : s_keSprite;
        }


    }

    /// <summary>
    /// Each frame copies the main camera's rotation, sets -1 on any axis where the parent's world
    /// scale is negative so the icon is not mirrored, and rescales the icon child by an optional
    /// multiplier.
    /// </summary>
    public class KFKEBillboard : MonoBehaviour
    {
        private const float ICON_BASE_SCALE = 2.5f;
        private static FieldInfo s_tweaksScaleField;
        private static bool s_tweaksFieldChecked;

        /// <summary>
        /// Reads a public static field from another assembly through reflection; a missing type or
        /// field, or a non-float value, gives 1, and values are floored at 0.01.
        /// </summary>
        private static float GetTweaksKfKeScale()
        {
            if (!s_tweaksFieldChecked)
            {
                // Set before the lookup, so a failed lookup is not retried every frame.
                s_tweaksFieldChecked = true;
                try
                {
                    var t = Type.GetType("TweaksPP.TweaksPPManager, Tweaks++");
                    if (t != null)
                        s_tweaksScaleField = t.GetField("KfKeLabelScale", BindingFlags.Public | BindingFlags.Static);
                }
                catch { }
            }
            if (s_tweaksScaleField == null) return 1f;
            try
            {
                var val = s_tweaksScaleField.GetValue(null);
                if (val is float f) return Mathf.Max(0.01f, f);
            }
            catch { }
            return 1f;
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam != null) transform.rotation = cam.transform.rotation;
            var parent = transform.parent;
            if (parent != null)
            {
                var ls = parent.lossyScale;
                var correction = Vector3.one;
                if (ls.x < 0) correction.x = -1f;
                if (ls.y < 0) correction.y = -1f;
                if (ls.z < 0) correction.z = -1f;
                // The label's own scale is overwritten every frame.
                transform.localScale = correction;
            }
            var icon = transform.Find("CPP_KFKEIcon");
            if (icon != null)
            {
                // A multiplier of 2 gives 2.5 × 2 = 5 per side, replacing the ICON_SIZE scale set
                // at creation.
                float s = ICON_BASE_SCALE * GetTweaksKfKeScale();
                icon.localScale = new Vector3(s, s, 1f);
            }
        }
    }
}
