using UnityEngine;

namespace Cyviro
{
    /// <summary>
    /// Houses the city outside the car: an open-street bed, an underpass reverb and
    /// bridge wind, mixed from the cover overhead and the height of the road. All
    /// three answer the ambient slider through SoundLevels and fall silent while
    /// time is stopped.
    /// </summary>
    public sealed class CityAmbience : MonoBehaviour
    {
        /// <summary>Gain of the open-street voice at its loudest.</summary>
        const float BaseUrbanVolume = 0.08f;

        /// <summary>
        /// Underpass reverb at full cover. It only rises while a roof is held overhead.
        /// </summary>
        const float MaxTunnelVolume = 0.28f;

        const float MaxBridgeWindVolume = 0.22f;

        /// <summary>How far up to look for a bridge deck or roof overhead.</summary>
        const float RoofReach = 35f;

        const int CarLayer = 6;

        /// <summary>How closed-in the road is, 0 open to 1 sheltered.</summary>
        public static float CurrentShelter { get; private set; }

        /// <summary>How high up the road is from the street, 0 on it to 1 high on the arcs.</summary>
        public static float CurrentElevated { get; private set; }

        /// <summary>How far the street is from being open above, 0 clear to 1 overhead.</summary>
        public float Shelter => shelter;

        /// <summary>How high up the road is from the street, 0 on it to 1 high on the arcs.</summary>
        public float ElevatedExposure => elevatedExposure;

        /// <summary>Current gain of each voice.</summary>
        public float UrbanVolume => urbanTone != null ? urbanTone.volume : 0f;
        public float TunnelVolume => tunnelReverb != null ? tunnelReverb.volume : 0f;
        public float BridgeWindVolume => bridgeWind != null ? bridgeWind.volume : 0f;

        PrototypeArena arena;
        AudioSource urbanTone;
        AudioSource tunnelReverb;
        AudioSource bridgeWind;
        Transform target;
        float shelter;

        /// <summary>Eased toward the higher of speed and ground clearance, high on the arcs.</summary>
        float elevatedExposure;

        void Awake()
        {
            Initialize();
        }

        public void Initialize()
        {
            // Initialize runs from Awake and can also be called from outside; the urbanTone check
            // keeps a second call from adding another set of voices.
            if (urbanTone != null)
            {
                return;
            }

            if (arena == null)
            {
                arena = GetComponent<PrototypeArena>();
            }

            // All three voices are built here at zero gain, and Update sets their volume every
            // frame.
            urbanTone = CreateVoice("UrbanTone", ProceduralSounds.CityAmbience);
            tunnelReverb = CreateVoice("TunnelReverb", ProceduralSounds.TunnelEcho);
            bridgeWind = CreateVoice("BridgeWind", ProceduralSounds.BridgeWindRush);
        }

        void Start()
        {
            // Each voice starts at its own offset so the loops do not line up.
            if (urbanTone != null)
            {
                urbanTone.Play();
                // The time is set after Play so each loop starts from its own offset.
                urbanTone.time = 0.12f;
            }

            if (tunnelReverb != null)
            {
                tunnelReverb.Play();
                tunnelReverb.time = 0.45f;
            }

            if (bridgeWind != null)
            {
                bridgeWind.Play();
                bridgeWind.time = 0.78f;
            }
        }

        void Update()
        {
            float finalMix = SoundLevels.Ambient;
            // The early return also skips easing shelter and exposure, so both hold their last
            // values until play resumes.
            if (finalMix <= 0f || Time.timeScale <= 0f)
            {
                if (urbanTone != null) urbanTone.volume = 0f;
                if (tunnelReverb != null) tunnelReverb.volume = 0f;
                if (bridgeWind != null) bridgeWind.volume = 0f;
                return;
            }

            // The target is looked up only while it is null. After it is found, a later change of
            // car needs SetTarget.
            if (target == null)
            {
                if (arena != null && arena.Vehicles != null && arena.Vehicles.Count > arena.LocalParticipant &&
                    arena.Vehicles[arena.LocalParticipant] != null)
                {
                    target = arena.Vehicles[arena.LocalParticipant].transform;
                }
                else if (arena != null && arena.ChaseCamera != null)
                {
                    target = arena.ChaseCamera.Target;
                }
            }

            float dt = Time.deltaTime;
            // With no target, the rays are cast from this object's own position and speed reads as
            // zero.
            Vector3 center = target != null ? target.position : transform.position;
            VehicleMotor motor = target != null ? target.GetComponent<VehicleMotor>() : null;
            float speed = motor != null ? Mathf.Abs(motor.Speed) : 0f;

            // Overhead cover: everything but the Car layer, triggers ignored.
            bool covered = Physics.Raycast(center + Vector3.up * 0.5f, Vector3.up, RoofReach,
                ~(1 << CarLayer), QueryTriggerInteraction.Ignore);
            // The step of 3.5 per second moves shelter between 0 and 1 in about 0.29 s.
            shelter = Mathf.MoveTowards(shelter, covered ? 1f : 0f, dt * 3.5f);

            if (tunnelReverb != null)
            {
                tunnelReverb.volume = Mathf.Lerp(0f, MaxTunnelVolume, shelter) * finalMix;
                // The pitch runs from 0.95 at rest to 1.1 at 30 and above.
                tunnelReverb.pitch = 0.95f + 0.15f * Mathf.Clamp01(speed / 30f);
            }

            // How high up the road is, from the ground clearance underneath weighted by
            // speed; fast enough counts as airborne outright.
            bool found = Physics.Raycast(center, Vector3.down, out RaycastHit hit, 16f,
                ~(1 << CarLayer), QueryTriggerInteraction.Ignore);
            // A miss counts as the full 16 m ray length, so open air below gives the highest
            // clearance.
            float ground = found ? hit.distance : 16f;
            // Clearance is 0 up to 2.8 m and reaches 1 at 7.3 m. For example, 5.05 m gives 0.5.
            float clearance = Mathf.Clamp01((ground - 2.8f) / 4.5f);

            float airborne = Mathf.InverseLerp(22f, 38f, speed);
            // Clearance only counts as speed rises from 14 to 32, so a slow car on a high deck
            // stays quiet. At 22 and above, speed alone counts from 0 to 1 at 38.
            float exposure = Mathf.Max(airborne, clearance * Mathf.InverseLerp(14f, 32f, speed));

            elevatedExposure = Mathf.MoveTowards(elevatedExposure, exposure, dt * 4f);

            if (bridgeWind != null)
            {
                // Full cover still lets 30% of the bridge wind through.
                bridgeWind.volume = elevatedExposure * MaxBridgeWindVolume * (1f - shelter * 0.7f) * finalMix;
                bridgeWind.pitch = 0.82f + 0.38f * airborne;
            }

            if (urbanTone != null)
            {
                // The street bed falls to half its gain under full cover and never goes fully
                // silent.
                urbanTone.volume = (1f - shelter * 0.5f) * BaseUrbanVolume * finalMix;
            }

            // Published for other systems to read.
            CurrentShelter = shelter;
            CurrentElevated = elevatedExposure;
        }

        /// <summary>
        /// Clears the published statics so readers do not keep the last values while this is
        /// disabled.
        /// </summary>
        void OnDisable()
        {
            CurrentShelter = 0f;
            CurrentElevated = 0f;
        }

        AudioSource CreateVoice(string title, AudioClip clip)
        {
            GameObject child = new GameObject(title);
            child.transform.SetParent(transform, false);
            AudioSource voice = child.AddComponent<AudioSource>();
            voice.clip = clip;
            voice.loop = true;
            voice.playOnAwake = false;
            voice.spatialBlend = 0f;
            voice.volume = 0f;
            // ignoreListenerVolume keeps the global listener volume from touching these voices.
            // Their level comes only from SoundLevels.Ambient.
            voice.ignoreListenerVolume = true;
            return voice;
        }

        public void SetTarget(Transform newTarget)
        {
            target = newTarget;
        }
    }
}
