/*
 * Holds every figure one car drives on as an editable asset, and builds two things from those
 * figures. The Min and Range attributes bound each figure only when it is edited in the inspector;
 * code that assigns fields directly is not clamped. CreateContactMaterial turns the body-contact
 * figures into a physics material. CreateArchetype makes a fresh tuning, copies every figure from
 * an optional template, overwrites a few of them for the Tuner, Muscle and Interceptor archetypes,
 * and stamps the archetype last.
 */
using UnityEngine;

namespace Cyviro
{
    /// <summary>Every number the car drives on, before any upgrades are added.</summary>
    [CreateAssetMenu(menuName = "Cyviro/Vehicle Tuning")]
    public sealed class VehicleTuning : ScriptableObject
    {
        /// <summary>The archetype this tuning was made for (CreateArchetype).</summary>
        public VehicleArchetype Archetype;

        [Min(100f)] public float Mass = 1000f;

        [Tooltip("How hard the car's body is to spin, against what its shape and mass would give: what a hit does to it. Above 1 a van holds its heading through a shunt; below 1 a light car is flicked around. How the tyres turn it is TurnInertia."), Min(.1f)]
        public float YawInertia = 1f;

        [Tooltip("How hard the tyres find the car to turn, as a multiple of its body's yaw inertia (2026-09-24): how long it carries a turn once the steering straightens, and how far a slide swings before the tyres catch it. Above 1 the car turns like a heavier one; hits are not changed by it (YawInertia)."), Min(.1f)]
        public float TurnInertia = 1.2f;

        [Tooltip("The car's body in metres (width, height, length). Its collider and the box the game hits things with.")]
        public Vector3 BodySize = new(2f, 1f, 4f);

        /// <summary>
        /// Acceleration, TopSpeed, ReverseSpeed and Braking each have an inspector floor of 1, so
        /// none of them can be set to zero there.
        /// </summary>
        [Min(1f)] public float Acceleration = 18f;
        [Min(1f)] public float TopSpeed = 28f;
        [Min(1f)] public float ReverseSpeed = 9f;
        [Min(1f)] public float Braking = 32f;

        [Tooltip("Turn rate full lock asks for up to walking pace, degrees per second. It sets how far the front wheels turn: on a rolling tyre that angle gives this rate."), Min(1f)]
        public float SteeringDegrees = 120f;

        [Tooltip("Turn rate full lock asks for at top speed. The front wheels turn less the faster the car goes, so a keyboard's full lock at speed asks for a corner, not a spin; faster still (boost) they turn less again."), Min(1f)]
        public float TopSpeedSteeringDegrees = 90f;

        /// <summary>
        /// At the default of .09 seconds the wheel reaches full lock in .09 seconds and, being
        /// twice as fast on the way back, returns to straight in about .045 seconds.
        /// </summary>
        [Tooltip("Seconds for the steering to reach full lock from straight ahead; it straightens twice as fast. 0 follows the input at once."), Min(0f)]
        public float SteeringResponse = .09f;

        [Header("Tyres")]
        [Tooltip("Largest sideways acceleration the tyres hold, m/s2, at their best slip: the most a corner can pull. Ask for more and the nose runs wide. A road car holds about 9; a game can hold more and still have weight."), Min(1f)]
        public float LateralGrip = 23f;

        [Tooltip("Slip angle, degrees, at which a tyre holds best. Low is a stiff car that goes where it points at once; high a soft one that leans into its corners and carries its turn."), Range(2f, 25f)]
        public float PeakSlip = 8f;

        /// <summary>
        /// As a worked figure, the default LateralGrip of 23 times the default SlideGrip of .6
        /// leaves about 13.8 m/s2 of hold in a full sideways slide.
        /// </summary>
        [Tooltip("Share of its best hold a tyre keeps sliding fully sideways. Low, and a slide feeds itself until the driver catches it; near 1, a slide is as safe as a corner."), Range(0.1f, 0.99f)]
        public float SlideGrip = .6f;

        [Tooltip("Weight moved between the axles per m/s2 of braking or drive, as a share of the car's (its centre of mass's height over its wheelbase). Braking takes it off the rear, so a braking car turns in; drive takes it off the nose."), Range(0f, 0.2f)]
        public float LoadTransfer = .03f;

        /// <summary>
        /// At the default 1.15 against a LateralGrip of 23, the rear holds as if its limit were
        /// about 26.5 m/s2. Power then eats into that margin in proportion to RearDrive.
        /// </summary>
        [Tooltip("How much the rear tyres hold against the nose's. Above 1 the rear outlasts the nose, so a corner taken too fast runs wide instead of spinning. Power spends the rear's hold (RearDrive): a little above 1, a hard corner on the power drifts while a lift or the brakes leave the rear planted."), Min(.1f)]
        public float RearGrip = 1.15f;

        [Tooltip("Share of the engine's push the rear tyres carry; boost is all theirs. What a tyre pushes with it cannot hold sideways (the friction circle), so the more of it the rear carries, the sooner power breaks it loose."), Range(0f, 1f)]
        public float RearDrive = .9f;

        [Tooltip("How firmly the car is held at the drift angle the driver asks for while the rear slides past its best slip. 0 leaves the balance to the driver and the tyres; 1 holds the angle for them."), Range(0f, 1f)]
        public float DriftAssist = .9f;

        [Tooltip("Slip angle, degrees, a drift settles at with the wheel turned into it and the throttle down; less of either, a smaller angle. The wheel straight, against the slide, or off the throttle, and the car straightens."), Range(5f, 70f)]
        public float DriftAngle = 40f;

        /// <summary>
        /// At the default 1.3 and a LateralGrip of 23, a drift pulls about 29.9 m/s2 across its
        /// path, which is tighter than the tyres could corner on grip alone.
        /// </summary>
        [Tooltip("Share of LateralGrip a drift pulls across its path, towards the inside of the turn: how tightly it goes round. 1 takes a corner at the tyres' limit; more, a drift turns tighter than grip can."), Range(.3f, 1.5f)]
        public float DriftGrip = 1.3f;

        [Tooltip("Speed a drift scrubs off, m/s2, sliding fully sideways (less as its angle is smaller)."), Min(0f)]
        public float DriftScrub = 6f;

        [Tooltip("Share of the engine's push that drives a drifting car on: its rear wheels spin. 1 and a drift on full throttle speeds up, and widens as it does."), Range(0f, 1f)]
        public float DriftPower = .5f;

        [Tooltip("Share of the speed the tyres' sideways pull takes off the car's path that goes back on along its heading, while it faces roughly where it is going: arcade corners and slides keep their speed."), Range(0f, 1f)]
        public float DriftCarry = .7f;

        [Tooltip("Share of forward speed lost per second off the throttle."), Min(0f)]
        public float CoastDrag = .1f;

        [Tooltip("Share of forward speed lost per second with the handbrake."), Min(0f)]
        public float HandbrakeDrag = .35f;

        [Tooltip("Share of forward speed lost per second, on top of coasting, by a car without power (Disrupter): it rolls to a stop."), Min(0f)]
        public float PowerCutDrag = .6f;

        [Tooltip("Seconds for the drive to build up to the throttle: engine and drivetrain inertia, so a heavy car digs in rather than darting off. Lifting off and braking are immediate. 0 follows the throttle at once."), Min(0f)]
        public float ThrottleResponse = .25f;

        [Header("Handbrake")]
        [Tooltip("Share of the rear tyres' hold left while the handbrake locks them: the tail swings out and the nose still points."), Range(0f, 1f)]
        public float HandbrakeGrip = .3f;

        [Tooltip("Turn, degrees per second, the handbrake adds as it bites, spread over HandbrakeBiteSeconds, so the tail snaps out instead of waiting on the tyres (arcade)."), Min(0f)]
        public float HandbrakeKick = 60f;

        [Tooltip("Slip angle, degrees, the handbrake swings the car to with the wheel turned into the turn: DriftAngle's counterpart, larger, for hairpins."), Range(5f, 90f)]
        public float HandbrakeAngle = 45f;

        [Tooltip("Extra share of speed lost per second as the handbrake locks the wheels, fading over HandbrakeBiteSeconds."), Min(0f)]
        public float HandbrakeBite = .5f;

        /// <summary>
        /// HandbrakeBiteSeconds is the span that both HandbrakeKick and HandbrakeBite are spread
        /// over. Its floor of .05 keeps that span from being zero.
        /// </summary>
        [Min(.05f)]
        public float HandbrakeBiteSeconds = .35f;

        [Tooltip("Seconds for the rear's grip to come back after the handbrake is released, so the car settles out of a slide instead of snapping straight. 0 grips at once."), Min(0f)]
        public float HandbrakeRelease = .35f;

        /// <summary>
        /// The default BoostTopSpeed of 38 sits about 36% above the default TopSpeed of 28. Each
        /// archetype below keeps roughly that same margin: 52.5 to 71, 50 to 67.5, and 59.5 to
        /// 80.5.
        /// </summary>
        [Min(1f)] public float BoostAcceleration = 16f;
        [Min(1f)] public float BoostTopSpeed = 38f;
        [Min(.1f)] public float BoostCapacity = 3f;
        [Min(0f)] public float BoostRecharge = .5f;

        [Min(.1f)] public float ImpactFullSlide = 8f;
        [Min(0f)] public float ImpactRecovery = .8f;
        /// <summary>
        /// HitKnockback defaults to 0, so there is no shove unless something sets it. Muscle sets
        /// 2.8 and Interceptor 1.5, while a Tuner keeps whatever its template or the default gives.
        /// </summary>
        [Tooltip("Metres per second a car is shoved clear of whatever just hit it in the side, at a hit hard enough to take all its grip; a gentler hit shoves it proportionally less and a nudge not at all. Without it a car struck side-on can stay pinned against the one that hit it, which reads as the two being stuck together rather than as a crash.")]
        [Min(0f)] public float HitKnockback;

        /// <summary>
        /// NosePushCut defaults to 0 and no archetype sets it, so only a template can switch the
        /// rear-end cut on.
        /// </summary>
        [Tooltip("Seconds a car running into the back of another at speed loses its drive and boost, renewed while the two stay nose to tail. The contact's bounce then parts them: a rear-end is a bump, not a car pushed along at boost speed, and each new bump is a fresh hit. 0 lets a car push another as far as its engine can.")]
        [Min(0f)] public float NosePushCut;
        [Tooltip("Speed (m/s) under which a car can still push the car in front of it, to shove a stalled one out of the way."), Min(0f)]
        public float NosePushSpeed = 8f;

        [Min(0f)] public float AirLevelling = 8f;
        [Range(0f, 1f)] public float AirSteering = .35f;
        /// <summary>
        /// The floor of 1 means that, from the inspector, air time can only be made shorter than
        /// under normal gravity, never floatier.
        /// </summary>
        [Tooltip("Gravity multiplier while airborne: above 1, jumps are shorter and land sooner."), Min(1f)]
        public float AirGravity = 1f;

        [Header("Body contact")]
        [Tooltip("Friction of the car body. The tyres grip (the motor), so the body slides, and on the road it should not grip at all: it would damp every turn the tyres make (2026-09-24). Minimum keeps rougher walls and ground from catching it.")]
        [Min(0f)] public float ContactFriction;
        /// <summary>
        /// With ContactFriction at its default of 0, the Minimum combine makes every contact
        /// frictionless whatever the other collider's friction is. Average or Maximum would let a
        /// rough wall's or road's friction through.
        /// </summary>
        public PhysicsMaterialCombine ContactFrictionCombine = PhysicsMaterialCombine.Minimum;
        /// <summary>
        /// Because the combine is Average, the default .15 against a surface with no bounce gives
        /// an effective bounce of about .075.
        /// </summary>
        [Tooltip("Bounciness of the car body, averaged with what it hits (walls and ground have none).")]
        [Range(0f, 1f)] public float ContactBounce = .15f;
        [Tooltip("Degrees per second a car scraping a wall at a shallow angle turns to run along it; 0 leaves it to the physics.")]
        [Min(0f)] public float WallAlign = 90f;
        /// <summary>
        /// At the default 50 degrees, a car meeting a wall at 30 degrees is turned along it at up
        /// to WallAlign's 90 degrees per second. A car meeting the wall at 60 degrees is left to
        /// the physics to stop.
        /// </summary>
        [Tooltip("Largest angle between the car's heading and a wall at which it is turned along the wall rather than stopped.")]
        [Range(0f, 90f)] public float WallGlanceAngle = 50f;

        /// <summary>The car body's own surface: its friction, combined as set, and its bounce, averaged with whatever it hits.</summary>
        public PhysicsMaterial CreateContactMaterial()
        {
            // A new material is made on every call, so each caller owns its own. Later edits to
            // this tuning do not reach a material that was already made. Static and dynamic
            // friction are deliberately given the same value.
            return new PhysicsMaterial("Arcade contact")
            {
                dynamicFriction = ContactFriction,
                staticFriction = ContactFriction,
                frictionCombine = ContactFrictionCombine,
                bounciness = ContactBounce,
                bounceCombine = PhysicsMaterialCombine.Average
            };
        }

        /// <summary>A tuning for one archetype: the template's figures when one is given (the defaults otherwise),
        /// with the archetype's own figures on top.</summary>
        public static VehicleTuning CreateArchetype(VehicleArchetype archetype, VehicleTuning template = null)
        {
            // CreateInstance starts from the field initialisers, which are the figures that stay
            // in place when no template is given.
            var tuning = CreateInstance<VehicleTuning>();
            // Every figure except Archetype is copied here. A field added to the class needs its
            // own line in this block, or a tuning built from a template quietly falls back to that
            // field's default.
            if (template != null)
            {
                tuning.Mass = template.Mass; tuning.YawInertia = template.YawInertia; tuning.TurnInertia = template.TurnInertia;
                tuning.BodySize = template.BodySize;
                tuning.Acceleration = template.Acceleration; tuning.TopSpeed = template.TopSpeed;
                tuning.ReverseSpeed = template.ReverseSpeed; tuning.Braking = template.Braking;
                tuning.SteeringDegrees = template.SteeringDegrees; tuning.TopSpeedSteeringDegrees = template.TopSpeedSteeringDegrees;
                tuning.SteeringResponse = template.SteeringResponse;
                tuning.LateralGrip = template.LateralGrip; tuning.PeakSlip = template.PeakSlip; tuning.SlideGrip = template.SlideGrip;
                tuning.LoadTransfer = template.LoadTransfer; tuning.RearGrip = template.RearGrip; tuning.RearDrive = template.RearDrive;
                tuning.DriftAssist = template.DriftAssist; tuning.DriftAngle = template.DriftAngle; tuning.DriftGrip = template.DriftGrip;
                tuning.DriftScrub = template.DriftScrub; tuning.DriftPower = template.DriftPower; tuning.DriftCarry = template.DriftCarry;
                tuning.CoastDrag = template.CoastDrag; tuning.HandbrakeDrag = template.HandbrakeDrag; tuning.PowerCutDrag = template.PowerCutDrag;
                tuning.ThrottleResponse = template.ThrottleResponse;
                tuning.HandbrakeGrip = template.HandbrakeGrip; tuning.HandbrakeKick = template.HandbrakeKick; tuning.HandbrakeAngle = template.HandbrakeAngle;
                tuning.HandbrakeBite = template.HandbrakeBite; tuning.HandbrakeBiteSeconds = template.HandbrakeBiteSeconds;
                tuning.HandbrakeRelease = template.HandbrakeRelease;
                tuning.BoostAcceleration = template.BoostAcceleration; tuning.BoostTopSpeed = template.BoostTopSpeed;
                tuning.BoostCapacity = template.BoostCapacity; tuning.BoostRecharge = template.BoostRecharge;
                tuning.ImpactFullSlide = template.ImpactFullSlide; tuning.ImpactRecovery = template.ImpactRecovery;
                tuning.HitKnockback = template.HitKnockback; tuning.NosePushCut = template.NosePushCut; tuning.NosePushSpeed = template.NosePushSpeed;
                tuning.AirLevelling = template.AirLevelling; tuning.AirSteering = template.AirSteering; tuning.AirGravity = template.AirGravity;
                tuning.ContactFriction = template.ContactFriction; tuning.ContactFrictionCombine = template.ContactFrictionCombine;
                tuning.ContactBounce = template.ContactBounce; tuning.WallAlign = template.WallAlign; tuning.WallGlanceAngle = template.WallGlanceAngle;
            }
            // Any archetype other than the three cases below keeps the template's figures, or the
            // defaults, unchanged.
            switch (archetype)
            {
                case VehicleArchetype.Tuner:
                    tuning.Mass = 1150f; tuning.Acceleration = 17.0f; tuning.TopSpeed = 52.5f;
                    tuning.LateralGrip = 25.5f; tuning.PeakSlip = 9.5f; tuning.SlideGrip = .68f;
                    tuning.DriftCarry = .8f;
                    // The Tuner's 1 is below the default 1.2, so it carries less of a turn after
                    // the wheel straightens and catches slides sooner.
                    tuning.TurnInertia = 1f;
                    // The Tuner is given sharper steering than the defaults, 135 at walking pace
                    // and 98 at top speed, against 120 and 90.
                    tuning.SteeringDegrees = 135f; tuning.TopSpeedSteeringDegrees = 98f;
                    tuning.BoostCapacity = 3f; tuning.BoostRecharge = .55f;
                    // Boost raises the Tuner's top speed from 52.5 to 71, as the others about 35% over.
                    tuning.BoostTopSpeed = 71f;
                    break;
                case VehicleArchetype.Muscle:
                    tuning.Mass = 1750f; tuning.Acceleration = 19f; tuning.TopSpeed = 50f;
                    // A RearDrive of 1 puts all of the Muscle car's engine push on the rear tyres,
                    // so power breaks its tail loose soonest of the three. Its TurnInertia of 1.4
                    // makes it carry turns longer.
                    tuning.LateralGrip = 21f; tuning.TurnInertia = 1.4f; tuning.RearDrive = 1f;
                    // The Muscle car gets a larger HandbrakeKick, 81 against the default 60, and
                    // the strongest knockback of the three archetypes.
                    tuning.HandbrakeKick = 81f; tuning.HitKnockback = 2.8f; tuning.ImpactRecovery = .55f;
                    tuning.BoostAcceleration = 18f; tuning.BoostTopSpeed = 67.5f;
                    break;
                case VehicleArchetype.Interceptor:
                    // The Interceptor gets the highest top speed of the three, 59.5, and the most
                    // boost capacity, 3.5, with the fastest recharge.
                    tuning.Mass = 1320f; tuning.Acceleration = 16f; tuning.TopSpeed = 59.5f;
                    tuning.BoostTopSpeed = 80.5f;
                    tuning.LateralGrip = 24f; tuning.BoostCapacity = 3.5f; tuning.BoostRecharge = .65f;
                    tuning.HitKnockback = 1.5f;
                    break;
            }
            // Archetype is set after the copy, so a template made for another archetype never
            // passes on its own. The result always names the archetype that was asked for.
            tuning.Archetype = archetype;
            return tuning;
        }
    }
}
