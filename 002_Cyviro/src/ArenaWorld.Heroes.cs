using System.Collections.Generic;
using Cyviro.World;
using UnityEngine;

namespace Cyviro
{
    public static partial class ArenaWorld
    {
        /// <summary>The landmark building of a named place, as a model of its own standing in
        /// for the mapped block at the place's spot.</summary>
        private static readonly (string Arena, GeoPoint Spot, string Model)[] HeroSites =
        {
            (TimesSquare, TimesSquareSpot, "OneTimesSquare"),
            (Shibuya, ShibuyaSpot, "QFront"),
        };

        /// <summary>
        /// Takes out of the arena the mapped buildings that a landmark model stands in for, and
        /// returns where each model goes. A landmark whose model is not shipped leaves its
        /// building standing.
        /// </summary>
        public static List<(string Model, GateSite Site, Vector3 Size, float Base)> TakeHeroes(ArenaData arena)
        {
            var heroes = new List<(string Model, GateSite Site, Vector3 Size, float Base)>();
            if (arena == null) return heroes;
            var projection = new GeoProjection(arena.Origin, arena.WorldScale);
            foreach (var (name, spot, model) in HeroSites)
            {
                if (arena.Name != name || Resources.Load<GameObject>("CityProps/" + model) == null) continue;
                Point2 at = projection.ToLocal(spot);
                for (int i = arena.Buildings.Count - 1; i >= 0; i--)
                {
                    ArenaBuilding building = arena.Buildings[i];
                    if (!Inside(building.Footprint, at)) continue;
                    GateSite site = SiteOf(building.Footprint);
                    // The block's extent across and along its front, and its height.
                    float across = 0f, deep = 0f;
                    foreach (Point2 p in building.Footprint)
                    {
                        var offset = new Vector2(p.X, p.Z) - site.Middle;
                        across = Mathf.Max(across, Mathf.Abs(Vector2.Dot(offset, site.Along)));
                        deep = Mathf.Max(deep, Mathf.Abs(Vector2.Dot(offset, site.Front)));
                    }
                    heroes.Add((model, site, new Vector3(across * 2f, building.Top - building.Base, deep * 2f), building.Base));
                    arena.Buildings.RemoveAt(i);
                    break;
                }
            }
            return heroes;
        }

        /// <summary>
        /// Stands each landmark model on its site, facing the way its block fronts, with its
        /// windows lit where the look has headlights on and a collider over its block.
        /// </summary>
        public static void StandHeroes(PrototypeArena owner, WorldLook look,
            List<(string Model, GateSite Site, Vector3 Size, float Base)> heroes, Transform parent)
        {
            var arena = owner.Arena;
            foreach (var (model, site, size, bottom) in heroes)
            {
                var asset = Resources.Load<GameObject>("CityProps/" + model);
                if (asset == null) continue;
                var position = new Vector3(site.Middle.x, GroundAt(arena.Terrain, site.Middle.x, site.Middle.y) ?? bottom, site.Middle.y);
                PropBatches.Ground(position, out position, 8f);
                var rotation = Quaternion.LookRotation(new Vector3(site.Front.x, 0f, site.Front.y), Vector3.up);
                var hero = UnityEngine.Object.Instantiate(asset, position, rotation, parent);
                hero.name = model;
                hero.transform.localScale = Vector3.one * arena.WorldScale;
                if (look != null)
                {
                    var palette = StreetFurniture.Palette(owner, look);
                    bool night = look.HeadlightIntensity > 0f;
                    // Window faces take the hero's window colour, lit at night; the rest keep
                    // their own.
                    foreach (var renderer in hero.GetComponentsInChildren<Renderer>())
                    {
                        var materials = renderer.sharedMaterials;
                        for (int m = 0; m < materials.Length; m++)
                            if (materials[m] != null && materials[m].name.StartsWith(HeroWindows))
                                materials[m] = palette(HeroWindows, night);
                        renderer.sharedMaterials = materials;
                    }
                }
                // The collider is in the model's own units, which the scale brings back to the block.
                var box = hero.AddComponent<BoxCollider>();
                box.center = Vector3.up * (size.y / 2f / arena.WorldScale);
                box.size = size / arena.WorldScale;
                owner.Breakables?.Clear(position, rotation, size / 2f);
            }
        }
    }
}
