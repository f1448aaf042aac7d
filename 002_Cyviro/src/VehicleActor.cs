using Cyviro.Core;
using UnityEngine;

namespace Cyviro
{
	/// <summary>One car in the prototype, player or CPU, with its own scoring data.</summary>
	[RequireComponent(typeof(VehicleMotor))]
	public sealed class VehicleActor : MonoBehaviour
	{
	    public int ParticipantId { get; private set; }
	    public VehicleMotor Motor { get; private set; }
	    public PrototypeArena Arena { get; private set; }
	    public VehicleOverdrive Overdrive { get; private set; }
	    public StuntCombo Combo { get; private set; }

	    /// <summary>Controlled by a remote player.</summary>
	    public bool Remote { get; set; }

	    // Knockback dealt: speed difference at impact times the impulse applied, scaled.
	    public float KnockbackDealt { get; set; }
	    public int NearMissCount { get; set; }
	    public float PeakDriftSeconds { get; set; }
	    public float LastRecovery { get; set; } = -10f;
	    public int ParriesLanded { get; set; }
	    public CarDamage Damage { get; set; }
	    public int SlingshotsLanded { get; set; }
	    float currentDrift;
	    bool driftRegistered;
	    float airborneDuration;
	    float pitched;
	    float rolled;
	    bool thrown;

	    /// <summary>
	    /// Must run before FixedUpdate scores anything, since Motor and Arena are null until then.
	    /// Adds an Overdrive and a StuntCombo if they are missing.
	    /// </summary>
	    public void Initialize(int id, PrototypeArena arena)
	    {
	        ParticipantId = id;
	        Arena = arena;
	        Motor = GetComponent<VehicleMotor>();
	        Overdrive = GetComponent<VehicleOverdrive>();
	        if (Overdrive == null) Overdrive = gameObject.AddComponent<VehicleOverdrive>();
	        Combo = GetComponent<StuntCombo>();
	        if (Combo == null) Combo = gameObject.AddComponent<StuntCombo>();
	        Combo.Initialize(this);
	    }

	    void FixedUpdate()
	    {
	        if (Motor == null || Arena == null || PrototypeArena.WorldHeld) return;
	        // Nothing is scored outside play, nor while the motor is in its aerials.
	        if (Arena.Session != null && (!Arena.Session.InPlay || Motor.Aerials)) { airborneDuration = 0; currentDrift = 0;
            driftRegistered = false; pitched = rolled = 0; thrown = false;
            // Syncs to the motor's count, so two-wheel landings during a pause or aerials are not
            // scored on return.
            twoWheelsCounted = Motor.TwoWheelLandings;
            return; }

	        // The whole body turning through the air: the car frame's angular velocity expressed
	        // in its own axes, so a spin about whichever way the car is pointed counts, upside
	        // down and on its side included, with no taking a contact normal apart.
	        if (!Motor.IsGrounded)
	        {
	            airborneDuration += Time.fixedDeltaTime;
	            // Angular velocity in rad/s, rotated into the car's own axes, times the step and
	            // Rad2Deg, gives degrees turned this step. For example, 2π rad/s held for 1 s sums
	            // to 360.
	            var local = Quaternion.Inverse(Motor.Body.rotation) * Motor.Body.angularVelocity * (Time.fixedDeltaTime * Mathf.Rad2Deg);
	            pitched += local.x;
	            rolled += local.z;
	            // One sliding step anywhere in the jump marks it thrown, and then Landed credits
	            // nothing.
	            thrown |= Motor.Slide > 0.3f;
	        }
	        else
	        {
	            // Air time scores on landing, with or without flips.
	            if (airborneDuration >= 0.4f) Combo?.RegisterStunt(StuntKind.AirTime, 160);
	            if (airborneDuration > 0f) Landed();
	            airborneDuration = 0;
	        }

	        if (Mathf.Abs(Motor.SlipAngle) > 12f && Motor.Speed > 6f && Motor.IsGrounded)
	        {
	            currentDrift += Time.fixedDeltaTime;
	            PeakDriftSeconds = Mathf.Max(PeakDriftSeconds, currentDrift);
	            // Scores once per drift, after 0.75 s. Breaking any condition resets the timer.
	            if (currentDrift >= 0.75f && !driftRegistered) { driftRegistered = true; Combo?.RegisterStunt(StuntKind.Drift, 120); }
	        }
	        else { currentDrift = 0; driftRegistered = false; }

	        // Detected by the motor, which is where wheel state lives.
	        if (Motor.TwoWheelLandings != twoWheelsCounted) { twoWheelsCounted = Motor.TwoWheelLandings; Combo?.RegisterStunt(StuntKind.TwoWheel, 220);
	        }

	        // Counts only the first step of a surge.
	        if (Motor.Slingshotting && !wasSlingshotSurging) { SlingshotsLanded++; Combo?.RegisterStunt(StuntKind.Slingshot, 200); }
	        wasSlingshotSurging = Motor.Slingshotting;

	        if (Time.time >= nextNearMissCheck && Motor.Speed > 10f)
	        {
	            var me = Motor.Body.position;
	            var myVel = Motor.Body.linearVelocity;
	            foreach (var other in Arena.Vehicles)
	            {
	                if (other == this || other == null) continue;
	                var delta = other.Motor.Body.position - me;
	                float distanceSquared = delta.sqrMagnitude;
	                // Squared limits: only cars between 2 and about 3.8 units away count.
	                if (distanceSquared < 4f || distanceSquared > 14.5f) continue;
	                var closing = myVel - other.Motor.Body.linearVelocity;
	                if (closing.magnitude < 13f) continue;
	                // Passing by, not heading straight at or away from each other.
	                if (Mathf.Abs(Vector3.Dot(delta.normalized, closing.normalized)) > 0.7f) continue;
	                NearMissCount++;
	                Overdrive?.AddCharge(0.12f);
	                Combo?.RegisterStunt(StuntKind.NearMiss, 140);
	                nextNearMissCheck = Time.time + 0.45f;
	                // At most one near miss per check, then 0.45 s before the next check.
	                break;
	            }
	        }
	    }

	    float nextNearMissCheck;

	    int twoWheelsCounted;
	    bool wasSlingshotSurging;
	    /// <summary>
	    /// Slightly under a full circle, so an imperfect turn still counts. For example, 700° of
	    /// pitch gives 2 flips.
	    /// </summary>
	    const float WholeTurn = 330f;

	    void Landed()
	    {
	        int flips = Mathf.FloorToInt(Mathf.Abs(pitched) / WholeTurn);
	        int rolls = Mathf.FloorToInt(Mathf.Abs(rolled) / WholeTurn);
	        bool levelish = Vector3.Dot(Motor.Body.rotation * Vector3.up, Vector3.up) > 0.7f;
	        pitched = rolled = 0f;
	        bool thrown = this.thrown; this.thrown = false;
	        // Counts only when the car did not slide into the air and comes down upright.
	        bool credited = !thrown && levelish;
	        if (!credited || flips + rolls == 0) return;
	        for (int i = 0; i < flips; i++) Combo?.RegisterStunt(StuntKind.Flip, 260);
	        for (int i = 0; i < rolls; i++) Combo?.RegisterStunt(StuntKind.BarrelRoll, 240);
	        // Stunts score for every car; only the local player sees the callout.
	        if (ParticipantId != Arena.LocalParticipant) return;
	        string what = flips > 0 ? (flips > 1 ? Loc.F("{0}x FLIP!", flips) : Loc.T("FLIP!"))
	                                : (rolls > 1 ? Loc.F("{0}x BARREL ROLL!", rolls) : Loc.T("BARREL ROLL!"));
	        Arena.GetComponent<PrototypeHud>()?.ShowCallout(what, new Color(0.2f, 1f, 0.85f), true,
	            flips > 0 && rolls > 0 ? Loc.T("AND A ROLL · LANDED CLEAN") : Loc.T("LANDED CLEAN"));
	    }

	    /// <summary>
	    /// The body's own box in car space: its own enabled box collider if it has one, otherwise
	    /// the extent of the solid, non-wheel colliders on its own body, otherwise a box of the
	    /// given size.
	    /// </summary>
	    public static Bounds BodyBox(Component car, Vector3 size)
	    {
	        var stated = car.GetComponent<BoxCollider>();
	        if (stated != null && stated.enabled) return new Bounds(stated.center, stated.size);
	        var bounds = new Bounds();
	        bool started = false;
	        var rigidbody = car.GetComponent<Rigidbody>();
	        foreach (var collider in car.GetComponentsInChildren<Collider>())
	        {
	            if (!collider.enabled || collider.isTrigger || collider is WheelCollider) continue;
	            // Leaves out colliders that belong to a different rigidbody.
	            if (collider.attachedRigidbody != rigidbody) continue;
	            Bounds own;
	            if (collider is BoxCollider boxes) own = new Bounds(boxes.center, boxes.size);
	            else if (collider is MeshCollider meshes && meshes.sharedMesh != null) own = meshes.sharedMesh.bounds;
	            else continue;
	            // Each bit of corner picks −1 or +1 on one axis, which gives the 8 box corners,
	            // moved into car space.
	            for (int corner = 0; corner < 8; corner++)
	            {
	                var point = car.transform.InverseTransformPoint(collider.transform.TransformPoint(
	                    own.center + Vector3.Scale(own.extents, new Vector3(corner & 1, (corner >> 1) & 1, (corner >> 2) & 1) * 2 - Vector3.one)));
	                if (started) bounds.Encapsulate(point);
	                else { bounds = new Bounds(point, Vector3.zero); started = true; }
	            }
	        }
	        // Fallback box centred on the car's origin.
	        return started ? bounds : new Bounds(Vector3.zero, size);
	    }

	    void OnCollisionEnter(Collision collision)
	    {
	        if (Arena == null || collision.contactCount == 0) return;
	        var other = collision.gameObject.GetComponentInParent<VehicleActor>();
	        if (other != null)
	        {
	            var contact = collision.GetContact(0);
	            var normal = -contact.normal;
	            // The difference in the cars' velocities before the step, along the contact normal.
	            float closingSpeed = Vector3.Dot(Motor.PrePhysicsVelocity - other.Motor.PrePhysicsVelocity, normal);
	            float impulse = collision.impulse.magnitude;
	            // Only approach adds knockback. For example, closing speed 10 with impulse 2000
	            // adds 20.
	            KnockbackDealt += Mathf.Max(0f, closingSpeed) * impulse * 0.001f;
	            Overdrive?.AddCharge(0.15f);
	            Arena.ReportHit(this, other, closingSpeed, normal, impulse, contact.point);
	        }
	        else
	        {
	            Arena.WreckScenery(this, collision);
	            Arena.RaceScenery(this, collision);
	            Arena.HordeScenery(this, collision);
	            // Only a scenery hit above 14 relative speed breaks the combo.
	            if (collision.relativeVelocity.magnitude > 14f) Combo?.BreakCombo();
	        }
	    }
		}
}
