using System.Linq;
using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// The race route's guide on the road: a run of chevrons laid on the tarmac ahead of the
    /// local car, pointing the way the route goes, to the next checkpoint and a little past it.
    /// The last checkpoint of the last lap shows in the finish colour. Outside a race it lies
    /// hidden.
    /// </summary>
    public sealed class RouteGuide : MonoBehaviour
    {
        // Chevrons shown, the gap between them and how far ahead of the car the first lies, m.
        const int Count = 8;
        const float Spacing = 9f, Lead = 14f;
        // How far past the next checkpoint the run may reach, so the turn after it shows.
        const float PastCheckpoint = 20f;
        // Lifted this much above the road, so the chevrons do not fight the surface.
        const float Lift = 0.06f;

        PrototypeArena arena;
        PrototypeHud hud;
        Transform[] chevrons;
        Renderer[] shown;
        Material race, finish;

        public void Initialize(PrototypeArena owner, PrototypeHud display, Mesh mesh)
        {
            arena = owner;
            hud = display;
            float glow = owner.Look != null ? owner.Look.MarkerGlow : 1f;
            race = owner.ChevronMaterial(PrototypeArena.RaceColor, glow);
            finish = owner.ChevronMaterial(PrototypeArena.FinishColor, glow);
            chevrons = new Transform[Count];
            shown = new Renderer[Count];
            for (int i = 0; i < Count; i++)
            {
                var chevron = new GameObject("Chevron " + (i + 1), typeof(MeshFilter), typeof(MeshRenderer));
                chevron.transform.SetParent(transform, false);
                chevron.GetComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = chevron.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = race;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                chevron.SetActive(false);
                chevrons[i] = chevron.transform;
                shown[i] = renderer;
            }
        }

        void LateUpdate()
        {
            if (chevrons == null) return;
            int id = hud != null ? hud.LocalPlayerIndex : arena.LocalParticipant;
            RaceTally racing = arena.Racing;
            bool live = racing != null && arena.Session != null
                && (arena.Session.InPlay || arena.Session.Phase == MatchPhase.Countdown)
                && id >= 0 && id < arena.Vehicles.Count && racing.Ids.Contains(id) && !racing.Finished(id);
            if (!live) { Hide(0); return; }

            RaceRoute route = racing.Route;
            Vector3 car = arena.Vehicles[id].Motor.Body.position;
            int last = racing.LastNode(id), next = racing.NextNode(id);
            float along = route.Progress(car.x, car.z, last, next);
            // The run stops a little past the checkpoint being raced to, or at the end of a
            // sprint.
            float checkpoint = route.Along[Mathf.Clamp(next, 0, route.Along.Length - 1)];
            float end = Mathf.Min(checkpoint + PastCheckpoint, route.Length);
            bool finalGate = racing.NextCheckpoint(id) == route.Checkpoints.Length - 1 && racing.LapOf(id) == racing.Laps;
            Material material = finalGate ? finish : race;

            int placed = 0;
            for (float at = along + Lead; placed < Count && at <= end; at += Spacing, placed++)
            {
                var point = route.PointAt(at);
                var position = new Vector3(point.x, point.height, point.z);
                // Laid on the road top under the route's own height, where one is known.
                if (arena.RoadTops != null && arena.RoadTops.Top(position, position.y + 2f) is float top)
                    position.y = top;
                chevrons[placed].SetPositionAndRotation(position + Vector3.up * Lift,
                    Quaternion.LookRotation(new Vector3(point.dirX, 0f, point.dirZ), Vector3.up));
                if (shown[placed].sharedMaterial != material) shown[placed].sharedMaterial = material;
                if (!chevrons[placed].gameObject.activeSelf) chevrons[placed].gameObject.SetActive(true);
            }
            Hide(placed);
        }

        void Hide(int from)
        {
            for (int i = from; i < chevrons.Length; i++)
                if (chevrons[i].gameObject.activeSelf) chevrons[i].gameObject.SetActive(false);
        }
    }
}
