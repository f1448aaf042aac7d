using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyviro
{
    /// <summary>The table of every vehicle: the ones shown in the garage, the ones driven around the world as traffic,
    /// and the paints traffic cars wear.</summary>
    [CreateAssetMenu(menuName = "Cyviro/Vehicle Database", fileName = nameof(VehicleDatabase))]
    public sealed class VehicleDatabase : ScriptableObject
    {
        /// <summary>
        /// Resources path; the asset must sit at a Resources root under this name.
        /// </summary>
        public const string ResourcePath = nameof(VehicleDatabase);

        /// <summary>The text a palette material's name begins with.</summary>
        public const string PalettePrefix = "ColorVar";

        /// <summary>True for a material the picker can take apart: one whose name marks it as a palette.</summary>
        public static bool IsPalette(string materialName)
        {
            // Ordinal is not given, so the match follows the current culture.
            return materialName != null && materialName.StartsWith(PalettePrefix);
        }

        static VehicleDatabase loaded;

        public static VehicleDatabase Load()
        {
            // Cached after the first successful load; a failed load returns null and is tried
            // again next call.
            return loaded != null ? loaded : loaded = Resources.Load<VehicleDatabase>(ResourcePath);
        }

        [Tooltip("Every vehicle, in the order the editor lists them.")]
        public List<VehicleEntry> Vehicles = new();

        [Tooltip("The pack's palettes: each car of the pack in traffic, parked or driven by a bot wears one of them, so one model drives in several liveries.")]
        public Material[] TrafficPaints = Array.Empty<Material>();

        Dictionary<string, VehicleEntry> byId;

        public VehicleEntry Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Rebuilt when the count changes. An edit that keeps the count needs Changed, or stale
            // entries are returned.
            if (byId == null || byId.Count != Vehicles.Count)
            {
                byId = new Dictionary<string, VehicleEntry>(StringComparer.Ordinal);
                foreach (var vehicle in Vehicles)
                {
                    // A later entry with the same id replaces an earlier one, so the last in the
                    // list wins. Null and blank-id entries are skipped.
                    if (vehicle != null && !string.IsNullOrEmpty(vehicle.Id)) byId[vehicle.Id] = vehicle;
                }
            }
            return byId.TryGetValue(id, out var found) ? found : null;
        }

        /// <summary>Drops Find's lookup table, on an edit the count could not show: retuning a car in place keeps the count.</summary>
        public void Changed()
        {
            byId = null;
        }

        /// <summary>The cars in the garage, which the dealer shows.</summary>
        public IEnumerable<VehicleEntry> InGarage
        {
            get
            {
                foreach (var vehicle in Vehicles)
                {
                    if (vehicle != null && vehicle.InGarage) yield return vehicle;
                }
            }
        }

        /// <summary>The cars driven around the world as traffic.</summary>
        public IEnumerable<VehicleEntry> InTraffic
        {
            get
            {
                foreach (var vehicle in Vehicles)
                {
                    if (vehicle != null && vehicle.InTraffic) yield return vehicle;
                }
            }
        }

        /// <summary>The traffic cars' models: each entry's loaded once and listed TrafficShare times, at least once.</summary>
        public GameObject[] LoadTrafficModels()
        {
            var models = new List<GameObject>();
            foreach (var vehicle in InTraffic)
            {
                var model = vehicle.LoadModel();
                if (model == null) continue;
                // The same model appears TrafficShare times, weighting a random pick, so a share
                // of 3 comes up three times as often as 1. Zero or less still counts once.
                for (var copies = Mathf.Max(1, vehicle.TrafficShare); copies > 0; copies--) models.Add(model);
            }
            return models.ToArray();
        }

        void OnValidate()
        {
            // Inspector edits may change ids without changing the count, so the lookup is dropped.
            byId = null;
        }
    }
}
