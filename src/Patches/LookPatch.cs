/*
 * Recolors the armor visuals of rewarded items and shares which look each slot wears. When a
 * humanoid's visible equipment is set up, the owner writes one mark per slot into the character's
 * ZDO: the stable hash of the reward id, or 0. After each equipment-visual update, every client
 * with graphics reads those marks and resolves them through a table built from the reward catalog.
 * It then swaps renderer materials for recolored copies, cached per source material and look. A
 * LookVisual component keeps each slot's original material arrays so they can be put back when the
 * visual instance, the mark or the table generation changes, or when the component is destroyed.
 */
using System.Collections.Generic;
using EventRewards.Core;
using HarmonyLib;
using UnityEngine;

namespace EventRewards.Patches
{
    /// <summary>
    /// Облик награждённой брони (ArmorLook): перекрашенные копии материалов экипированных
    /// визуалов. Без графики (сервер) перекраска выключена.
    /// </summary>
    internal static class RewardLook
    {
        /// <summary>
        /// Table row for one definition with a look; BaseHash is compared with the slot's current
        /// item hash, so the look applies only while the item shown is the base prefab it was made
        /// for.
        /// </summary>
        internal sealed class Entry
        {
            public RewardDefinition Definition;
            public int BaseHash;      // hash of the base prefab
        }
        /// <summary>
        /// Keyed by the same stable id hash that MarkFor writes, so a replicated mark resolves
        /// straight to its entry; if two ids share a hash, the later definition wins.
        /// </summary>
        static readonly Dictionary<int, Entry> ByMark = new Dictionary<int, Entry>();
        /// <summary>
        /// Catalog object the table was last built from, compared by reference in Index.
        /// </summary>
        static RewardCatalog _indexed;
        static int _generation;          // changes when the look table changes: cached renderer diffs notice
        /// <summary>
        /// -1 means not yet checked; after the first read it holds 1 or 0 and is not evaluated
        /// again.
        /// </summary>
        static int _headless = -1;

        /// <summary>Generation of the look table, re-indexed on demand.</summary>
        public static int Generation
        {
            get
            {
                // Re-indexing before the read means a catalog swap bumps the number before any
                // caller compares it with a slot snapshot.
                Index();
                return _generation;
            }
        }

        /// <summary>Batch mode or no graphics device.</summary>
        public static bool Headless
        {
            get
            {
                if (_headless < 0)
                    _headless = Application.isBatchMode
                        || UnityEngine.Rendering.GraphicsDeviceType.Null == SystemInfo.graphicsDeviceType ? 1 : 0;
                return _headless == 1;
            }
        }

        /// <summary>Mark of the character's worn item, 0 when unrewarded.</summary>
        public static int MarkFor(ItemDrop.ItemData item)
        {
            // A missing item, an unrewarded item and a reward without a look all give 0, which is
            // also the ZDO default, so plain gear and an unset key read the same.
            if (item == null || !RewardState.TryGetReward(item, out var def) || def.Look == null)
                return 0;
            return StringExtensionMethods.GetStableHashCode(def.Id);
        }

        public static Entry Find(int mark)
        {
            // 0 means no look, so the table is neither rebuilt nor searched.
            if (mark == 0)
                return null;
            Index();
            return ByMark.TryGetValue(mark, out var entry) ? entry : null;
        }

        static void Index()
        {
            var catalog = RewardState.Catalog;
            // The rebuild happens only when RewardState.Catalog returns a different object than
            // last time.
            if ((object)catalog == _indexed)
                return;
            _indexed = catalog;
            // The new generation makes every LookVisual slot fail its Matches check on its next
            // Sync, so old tints are restored and rebuilt from the new table.
            _generation++;
            ByMark.Clear();
            foreach (var def in catalog.All)
                if (def.Look != null)
                    ByMark[StringExtensionMethods.GetStableHashCode(def.Id)] =
                        new Entry { Definition = def, BaseHash = StringExtensionMethods.GetStableHashCode(def.BasePrefab) };
        }

        /// <summary>
        /// ZDO keys for the three slot marks, written by LookMarkPatch and read by LookVisualPatch.
        /// </summary>
        public static readonly int HelmetKey = StringExtensionMethods.GetStableHashCode("elralix.EventRewards.lookHelmet");
        public static readonly int ChestKey = StringExtensionMethods.GetStableHashCode("elralix.EventRewards.lookChest");
        public static readonly int LegsKey = StringExtensionMethods.GetStableHashCode("elralix.EventRewards.lookLegs");

        static readonly int MainTex = Shader.PropertyToID("_MainTex");
        static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Keys join the source material's instance id with the look's CacheKey; for example, id
        /// 12345 gives "12345|" followed by the CacheKey.
        /// </summary>
        static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

        /// <summary>
        /// Recolored copy of a material, cached per (material, look). A cached copy that
        /// has been destroyed is rebuilt.
        /// </summary>
        public static Material MaterialFor(Material source, ArmorLook look)
        {
            if (source == null || look == null)
                return source;
            var key = source.GetInstanceID() + "|" + look.CacheKey;
            // The Unity null check catches a cached copy that was destroyed; rebuilding overwrites
            // that entry.
            if (Materials.TryGetValue(key, out var existing) && existing != null)
                return existing;
            // Build can return the source itself when there is no main texture or the read fails.
            // That result is cached too, so it is not retried, and Sync sees no change for that
            // material.
            var made = Build(source, look);
            Materials[key] = made;
            return made;
        }

        static Material Build(Material source, ArmorLook look)
        {
            // Only a Texture2D main texture can be recolored; any other texture type counts as
            // missing.
            var tex = source.HasProperty(MainTex) ? source.GetTexture(MainTex) as Texture2D : null;
            if (tex == null)
            {
                Plugin.Log.LogWarning("look: у материала " + source.name + " нет _MainTex — оставлен без изменений");
                return source;
            }
            var w = tex.width;
            var h = tex.height;
            // The pixels are read through the GPU rather than from the texture directly.
            var pixels = ReadBack(tex, w, h);
            if (pixels == null)
                return source;

            // Four bytes per texel in RGBA order: texel i fills bytes i*4 to i*4+3, so a 256×256
            // texture needs 262144 bytes.
            var buffer = new byte[w * h * 4];
            for (var i = 0; i < pixels.Length; i++)
            {
                buffer[i * 4] = pixels[i].r;
                buffer[i * 4 + 1] = pixels[i].g;
                buffer[i * 4 + 2] = pixels[i].b;
                buffer[i * 4 + 3] = pixels[i].a;
            }
            // After ArmorRecolor.Apply, buffer becomes the copy's main texture and glow its
            // emission map, so Apply's edits to these arrays are what the copy shows.
            var glow = new byte[buffer.Length];
            var eyes = ArmorRecolor.Apply(buffer, w, h, look, ArmorRecolor.EyeRegionFor(tex.name), glow);

            // The copy carries the source's properties, so the shared source material itself is
            // never altered.
            var copy = new Material(source);
            copy.name = source.name + " (look " + look.CacheKey + ")";
            copy.SetTexture(MainTex, MakeTexture(buffer, w, h, tex.name + "_look"));
            // Emission is added only when Apply reports eye texels, the look's glow is positive
            // and the shader has an emission map. The color is a grey of that strength, so an
            // EyeGlow of 0.5 gives (0.5, 0.5, 0.5).
            if (eyes > 0 && look.EyeGlow > 0f && source.HasProperty(EmissionMap))
            {
                copy.SetTexture(EmissionMap, MakeTexture(glow, w, h, tex.name + "_look_e"));
                copy.SetColor(EmissionColor, new Color(look.EyeGlow, look.EyeGlow, look.EyeGlow));
                copy.EnableKeyword("_EMISSION");
            }
            Plugin.Log.LogInfo("look: материал " + source.name + " (" + tex.name + " " + w + "×" + h
                + ") перекрашен — " + look.CacheKey + ", текселей глаз: " + eyes);
            return copy;
        }

        static Texture2D MakeTexture(byte[] rgba, int w, int h, string name)
        {
            var colors = new Color32[w * h];
            for (var i = 0; i < colors.Length; i++)
                colors[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            // sRGB with a mip chain. Apply generates the mips and then drops the CPU-side copy, so
            // the result cannot be read back by this path.
            var made = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: true, linear: false);
            made.name = name;
            made.wrapMode = TextureWrapMode.Repeat;
            made.SetPixels32(colors);
            made.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return made;
        }

        /// <summary>Readable copy of a texture via a blit into a temporary render target.</summary>
        static Color32[] ReadBack(Texture2D source, int w, int h)
        {
            // The active render target is saved here and put back in finally, whatever happens in
            // between.
            var previous = RenderTexture.active;
            var target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                // Blitting lets a texture that is not CPU-readable still be copied; ReadPixels
                // reads from the active render target, which is why target is made active next.
                Graphics.Blit(source, target);
                RenderTexture.active = target;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, mipChain: false, linear: false);
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0, recalculateMipMaps: false);
                var pixels = copy.GetPixels32();
                // The intermediate texture is destroyed, and only the pixel array is kept.
                Object.Destroy(copy);
                return pixels;
            }
            catch (System.Exception e)
            {
                // Any failure is logged and turned into null, so Build leaves the material
                // unchanged.
                Plugin.Log.LogWarning("look: чтение текстуры " + source.name + " не удалось — " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }
    }

    /// <summary>
    /// Метка облика экипированного слота пишется владельцем в ZDO персонажа и
    /// реплицируется остальным.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    static class LookMarkPatch
    {
        /// <summary>
        /// Only the owning instance writes the marks, and ragdolls are skipped; other clients get
        /// the values through ZDO replication.
        /// </summary>
        static void Postfix(bool isRagdoll, ItemDrop.ItemData ___m_helmetItem,
            ItemDrop.ItemData ___m_chestItem, ItemDrop.ItemData ___m_legItem, ZNetView ___m_nview)
        {
            if (isRagdoll || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return;
            var zdo = ___m_nview.GetZDO();
            Write(zdo, RewardLook.HelmetKey, RewardLook.MarkFor(___m_helmetItem));
            Write(zdo, RewardLook.ChestKey, RewardLook.MarkFor(___m_chestItem));
            Write(zdo, RewardLook.LegsKey, RewardLook.MarkFor(___m_legItem));
        }

        static void Write(ZDO zdo, int key, int mark)
        {
            // Writing only on change avoids redundant ZDO updates on every equipment refresh.
            if (zdo.GetInt(key, 0) != mark)
                zdo.Set(key, mark);
        }
    }

    /// <summary>Снимок исходных материалов визуала по слотам; восстанавливается при
    /// смене визуала, метки или поколения таблицы и при уничтожении.</summary>
    internal sealed class LookVisual : MonoBehaviour
    {
        internal sealed class Slot
        {
            public object Token;   // the instance the snapshot was built from
            public int Mark;
            /// <summary>
            /// Table generation at the last Sync; Restore leaves it in place so Sync can set it.
            /// </summary>
            public int Generation;
            public readonly List<Renderer> Renderers = new List<Renderer>();
            public readonly List<Material[]> Originals = new List<Material[]>();

            /// <summary>
            /// Tokens are compared by reference, so a new visual instance counts as a change even
            /// for the same item.
            /// </summary>
            public bool Matches(object token, int mark, int generation)
                => Token == token && Mark == mark && Generation == generation;

            public void Restore()
            {
                // Renderers and Originals are parallel lists; renderers destroyed since the
                // snapshot are skipped.
                for (var i = 0; i < Renderers.Count; i++)
                    if (Renderers[i] != null)
                        Renderers[i].sharedMaterials = Originals[i];
                Renderers.Clear();
                Originals.Clear();
                Token = null;
                Mark = 0;
            }
        }

        public readonly Slot Helmet = new Slot();
        public readonly Slot Chest = new Slot();
        public readonly Slot Legs = new Slot();

        /// <summary>
        /// Puts the original material arrays back on any surviving renderers when the component
        /// goes away.
        /// </summary>
        void OnDestroy()
        {
            Helmet.Restore();
            Chest.Restore();
            Legs.Restore();
        }
    }

    /// <summary>
    /// Перекраска визуала под текущую метку после каждого UpdateEquipmentVisuals.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    static class LookVisualPatch
    {
        /// <summary>
        /// One-element list that lets the helmet's single instance go through the same loop as the
        /// chest and leg lists.
        /// </summary>
        static readonly List<GameObject> One = new List<GameObject>(1);
        /// <summary>
        /// Reused buffer for child renderers, so each Sync does not allocate a new list.
        /// </summary>
        static readonly List<Renderer> Found = new List<Renderer>();

        static void Postfix(VisEquipment __instance, ZNetView ___m_nview,
            int ___m_currentHelmetItemHash, int ___m_currentChestItemHash, int ___m_currentLegItemHash,
            GameObject ___m_helmetItemInstance, List<GameObject> ___m_chestItemInstances, List<GameObject> ___m_legItemInstances)
        {
            // Without graphics, no materials are built or swapped.
            if (RewardLook.Headless)
                return;
            // A missing view or ZDO reads as all marks 0, which restores any slot that was tinted.
            var zdo = ___m_nview != null ? ___m_nview.GetZDO() : null;
            var helmetMark = zdo != null ? zdo.GetInt(RewardLook.HelmetKey, 0) : 0;
            var chestMark = zdo != null ? zdo.GetInt(RewardLook.ChestKey, 0) : 0;
            var legMark = zdo != null ? zdo.GetInt(RewardLook.LegsKey, 0) : 0;

            var visual = __instance.GetComponent<LookVisual>();
            if (helmetMark == 0 && chestMark == 0 && legMark == 0 && (visual == null || (visual.Helmet.Token == null && visual.Chest.Token == null && visual.Legs.Token == null)))
                return;   // plain gear everywhere, nothing was ever tinted
            // The component is added only when at least one mark is nonzero.
            if (visual == null)
                visual = __instance.gameObject.AddComponent<LookVisual>();

            // Read once so all three slots compare against the same generation.
            var generation = RewardLook.Generation;
            Sync(visual.Helmet, helmetMark, ___m_currentHelmetItemHash, ___m_helmetItemInstance, null, generation);
            Sync(visual.Chest, chestMark, ___m_currentChestItemHash, null, ___m_chestItemInstances, generation);
            Sync(visual.Legs, legMark, ___m_currentLegItemHash, null, ___m_legItemInstances, generation);
        }

        static void Sync(LookVisual.Slot slot, int mark, int currentHash, GameObject single, List<GameObject> many, int generation)
        {
            // Returns null for a 0 mark or an unknown mark.
            var entry = RewardLook.Find(mark);
            var token = single != null ? (object)single : many;   // the current visual instance — its swap is the signal itself
            // A tint needs an entry, a visual instance and a current item hash equal to the
            // entry's BaseHash; a mark with some other item shown gives no tint.
            var match = entry != null && token != null && currentHash == entry.BaseHash;
            var effectiveMark = match ? mark : 0;
            // A slot without a match becomes token null and mark 0, so later plain updates match
            // the restored slot and return early.
            if (!match)
                token = null;
            if (slot.Matches(token, effectiveMark, generation))
                return;
            // Restoring before retinting means the saved originals are always the untinted
            // materials.
            slot.Restore();
            // The generation is recorded even without a match, so a plain slot still matches on
            // the next call.
            slot.Generation = generation;
            if (!match)
                return;
            slot.Token = token;
            slot.Mark = effectiveMark;

            var instances = single != null ? One : many;
            if (single != null)
            {
                One.Clear();
                One.Add(single);
            }
            var look = entry.Definition.Look;   // entries exist only for definitions with a look
            foreach (var root in instances)
            {
                if (root == null)
                    continue;
                // Inactive children are included, so renderers that are hidden for now are tinted
                // too.
                root.GetComponentsInChildren(true, Found);
                foreach (var renderer in Found)
                {
                    if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer))
                        continue;   // meshes and skins only
                    var materials = renderer.sharedMaterials;   // kept to restore
                    var tinted = new Material[materials.Length];
                    var changed = false;
                    for (var i = 0; i < materials.Length; i++)
                    {
                        tinted[i] = RewardLook.MaterialFor(materials[i], look);
                        // Comparing references detects whether MaterialFor returned the source;
                        // renderers with no change are neither touched nor recorded.
                        changed = changed || (object)tinted[i] != materials[i];
                    }
                    if (!changed)
                        continue;
                    renderer.sharedMaterials = tinted;
                    slot.Renderers.Add(renderer);
                    slot.Originals.Add(materials);
                }
            }
            // Clearing the list stops the shared static from holding on to the helmet object.
            One.Clear();
        }
    }
}
