/*
 * Rebuilds a chest prefab's visuals as a boxy terminal made of Unity primitives. Build picks a
 * wood-like and a metal-like material from the prefab's existing renderers and strips the old
 * children and root components. It then stacks scaled cubes and a sphere under a new model object
 * and adds a single box collider. Tinted and Glowing clone those materials into a static cache, so
 * every part and every later Build call shares the same instances. Shape places each primitive
 * under a Holder, which carries the position and rotation.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ChestTerminal
{
    // Replaces the chest model with a "command terminal" built from the chest's own materials,
    // tinted warm wood / cool metal with one shared glowing crystal core, plus a pointed aerial.
    internal static class TerminalModel
    {
        private static readonly Color GlowColor = new Color(0.35f, 0.75f, 1f);

        /// <summary>
        /// Keyed only by the new material's name, so once a name is cached, later calls ignore
        /// their source material and colour.
        /// </summary>
        private static readonly Dictionary<string, Material> Cache = new Dictionary<string, Material>();

        public static void Build(GameObject prefab)
        {
            // Includes inactive children; Distinct keeps one entry per material asset even when
            // several renderers share it.
            var mats = prefab.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials)
                .Where(m => m)
                .Distinct()
                .ToList();
            // Matching is case-insensitive on the material name. For example, materials
            // "ChestWood" and "ChestIron" give wood = ChestWood and metal = ChestIron. With a
            // single material "lid", both fall back to that one.
            var wood = mats.FirstOrDefault(m => m.name.ToLowerInvariant().Contains("wood")) ?? mats.FirstOrDefault();
            var metal = mats.FirstOrDefault(m => m.name.ToLowerInvariant().Contains("metal")
                     || m.name.ToLowerInvariant().Contains("iron") || m.name.ToLowerInvariant().Contains("black")) ?? wood;

            // Only empty when no renderer had a material; returning here leaves the prefab
            // untouched, since nothing has been destroyed yet.
            if (!wood)
            {
                Plugin.Log.LogWarning("No base material found, keeping the base chest model");
                return;
            }

            // Drop the base chest geometry and any interactive pieces baked into the imported model.
            foreach (Transform child in prefab.transform.Cast<Transform>().ToList())
            {
                // The children are copied into a list first, because destroying them while
                // enumerating the transform would change the collection being walked.
                Object.DestroyImmediate(child.gameObject);
            }
            foreach (var col in prefab.GetComponents<Collider>()) Object.DestroyImmediate(col);
            foreach (var ren in prefab.GetComponents<Renderer>()) Object.DestroyImmediate(ren);
            foreach (var mf in prefab.GetComponents<MeshFilter>()) Object.DestroyImmediate(mf);
            foreach (var lod in prefab.GetComponents<LODGroup>()) Object.DestroyImmediate(lod);

            int layer = LayerMask.NameToLayer("piece");
            // NameToLayer gives -1 for an undefined layer name, so the prefab's own layer is used
            // instead.
            if (layer < 0) layer = prefab.layer;

            var model = new GameObject("terminal_model");
            model.transform.SetParent(prefab.transform, false);
            model.layer = layer;

            var tWood = Tinted(wood, new Color(0.62f, 0.50f, 0.42f), "terminal_wood");
            var tMetal = Tinted(metal, new Color(0.38f, 0.40f, 0.46f), "terminal_metal");
            var tGlow = Glowing(metal, GlowColor, "terminal_glow");

            // --- body + base plinth ------------------------------------------------------------
            Shape(model, PrimitiveType.Cube, new Vector3(0f, 0.10f, 0f), Vector3.zero, new Vector3(1.30f, 0.20f, 0.85f), tMetal, layer);
            // Spans y 0.20 to 0.80, sitting exactly on the plinth top (0.10 + 0.20/2); the metal
            // band at 0.62 wraps it slightly wider.
            Shape(model, PrimitiveType.Cube, new Vector3(0f, 0.50f, 0f), Vector3.zero, new Vector3(1.10f, 0.60f, 0.70f), tWood, layer);
            Shape(model, PrimitiveType.Cube, new Vector3(0f, 0.62f, 0f), Vector3.zero, new Vector3(1.16f, 0.07f, 0.76f), tMetal, layer);

            // --- corner trim columns -----------------------------------------------------------
            foreach (float x in new[] { -0.55f, 0.55f })
            {
                // Each column is centred on a body corner (half-width 0.55, half-depth 0.35) and
                // spans y 0.09 to 0.91.
                foreach (float z in new[] { -0.35f, 0.35f })
                    Shape(model, PrimitiveType.Cube, new Vector3(x, 0.50f, z), Vector3.zero, new Vector3(0.12f, 0.82f, 0.12f), tMetal, layer);
            }

            // --- two horizontal glowing rune slits on the front --------------------------------
            foreach (float y in new[] { 0.36f, 0.48f })
                Shape(model, PrimitiveType.Cube, new Vector3(0f, y, -0.355f), Vector3.zero, new Vector3(0.70f, 0.035f, 0.02f), tGlow, layer);

            // --- diagonal hatch on the front ---------------------------------------------------
            Shape(model, PrimitiveType.Cube, new Vector3(0f, 0.42f, -0.355f), new Vector3(0f, 0f, 45f), new Vector3(0.10f, 0.10f, 0.02f), tGlow, layer);

            // --- raised access lid (tilted back) with a thin glowing join line -----------------
            var lid = Holder(model, new Vector3(0f, 0.95f, -0.05f), new Vector3(-22f, 0f, 0f), layer);
            // Parts under the lid holder inherit its -22° tilt about x but not any scale, because
            // the holder itself is unscaled.
            Shape(lid, PrimitiveType.Cube, Vector3.zero, Vector3.zero, new Vector3(1.20f, 0.08f, 0.82f), tWood, layer);
            // Spans y 0.035 to 0.055 above the lid centre, just above the lid top (0.04) and
            // resting on the metal plate below, which reaches 0.045.
            Shape(lid, PrimitiveType.Cube, new Vector3(0f, 0.045f, 0f), Vector3.zero, new Vector3(0.86f, 0.02f, 0.52f), tGlow, layer);
            Shape(lid, PrimitiveType.Cube, new Vector3(0f, 0.03f, 0f), Vector3.zero, new Vector3(0.94f, 0.03f, 0.60f), tMetal, layer);

            // --- aerial mast: a small stalk topped with a tilted crystal -----------------------
            Shape(model, PrimitiveType.Sphere, new Vector3(0f, 1.18f, 0.30f), Vector3.zero, new Vector3(0.08f, 0.16f, 0.08f), tMetal, layer);
            // Sits at the same local point as the optional light below, so the light appears to
            // come from the crystal.
            Shape(model, PrimitiveType.Cube, new Vector3(0f, 1.50f, 0.30f), new Vector3(45f, 0f, 35f), new Vector3(0.17f, 0.17f, 0.17f), tGlow, layer);

            // The light is optional; without it the glow comes only from the emissive material, if
            // the shader supports one.
            if (Plugin.Glow.Value)
            {
                var lightObj = new GameObject("terminal_light");
                lightObj.transform.SetParent(model.transform, false);
                lightObj.transform.localPosition = new Vector3(0f, 1.5f, 0.30f);
                var light = lightObj.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = GlowColor;
                light.range = 3.5f;
                light.intensity = 1.3f;
                light.shadows = LightShadows.None;
            }

            // ONE plain BoxCollider sized to the boxy body for the raycast and the click.
            var colliderObj = new GameObject("terminal_collider") { layer = layer };
            colliderObj.transform.SetParent(prefab.transform, false);
            var collider = colliderObj.AddComponent<BoxCollider>();
            // Spans y 0 to 1.40 with the plinth's 1.30 × 0.85 footprint, covering the body and
            // lid.
            collider.center = new Vector3(0f, 0.70f, 0f);
            collider.size = new Vector3(1.30f, 1.40f, 0.85f);

            // WearNTear and Container still reference the destroyed chest objects,
            // so point them at the new model or clear them.
            var wnt = prefab.GetComponent<WearNTear>();
            if (wnt)
            {
                // All three references get the same model object, so the terminal looks the same
                // in every state they name.
                wnt.m_new = model;
                wnt.m_worn = model;
                wnt.m_broken = model;
                wnt.m_wet = null;
                wnt.m_fragmentRoots = new[] { model };
            }
            var container = prefab.GetComponent<Container>();
            if (container)
            {
                container.m_open = null;
                container.m_closed = null;
            }
        }

        private static GameObject Holder(GameObject parent, Vector3 pos, Vector3 euler, int layer)
        {
            var holder = new GameObject("part") { layer = layer };
            holder.transform.SetParent(parent.transform, false);
            holder.transform.localPosition = pos;
            holder.transform.localEulerAngles = euler;
            return holder;
        }

        // Creates the primitive inside a positioned holder, strips its collider
        // and assigns the material directly.
        private static void Shape(GameObject parent, PrimitiveType type, Vector3 pos, Vector3 euler,
            Vector3 size, Material mat, int layer)
        {
            var holder = Holder(parent, pos, euler, layer);
            // The mesh scale goes on the primitive, not on the holder, so the holder's transform
            // stays unscaled.
            var obj = GameObject.CreatePrimitive(type);
            obj.name = type.ToString().ToLowerInvariant();
            obj.layer = layer;
            var col = obj.GetComponent<Collider>();
            // Removing each primitive's own collider leaves the single BoxCollider added in Build
            // as the only one.
            if (col) Object.DestroyImmediate(col);
            obj.transform.SetParent(holder.transform, false);
            obj.transform.localScale = size;
            // sharedMaterial assigns the cached instance directly instead of giving each renderer
            // its own material copy.
            obj.GetComponent<Renderer>().sharedMaterial = mat;
        }

        private static Material Tinted(Material source, Color tint, string name)
        {
            if (Cache.TryGetValue(name, out var cached)) return cached;

            var mat = new Material(source) { name = name };
            // The colour is only applied if the shader exposes _Color; otherwise the clone keeps
            // the source's colour.
            if (mat.HasProperty("_Color")) mat.color = tint;
            Cache[name] = mat;
            return mat;
        }

        private static Material Glowing(Material source, Color color, string name)
        {
            if (Cache.TryGetValue(name, out var cached)) return cached;

            var mat = new Material(source) { name = name };
            if (mat.HasProperty("_Color")) mat.color = color;
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                // Doubling pushes the emission above 1. For example, (0.35, 0.75, 1) becomes (0.7,
                // 1.5, 2) for a brighter glow than the base colour.
                mat.SetColor("_EmissionColor", color * 2f);
            }
            Cache[name] = mat;
            return mat;
        }
    }
}
