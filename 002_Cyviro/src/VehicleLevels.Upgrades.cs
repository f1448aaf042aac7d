/*
 * Holds the per-level figures for three upgrade lines, each as a serializable struct the Unity
 * inspector can edit, with a Price per level. VehicleStats gathers the same five figures without
 * prices.
 */
using System;
using UnityEngine;

namespace Cyviro
{
    public enum Upgrade
    {
        Engine, Brakes, Handling
    }

    [Serializable]
    public struct EngineLevel
    {
        [Tooltip("Peak torque, newton metres.")]
        public float Torque;
        [Tooltip("Top speed, km/h.")]
        public float TopSpeed;
        [Tooltip("What this level costs from the one below.")]
        public int Price;
    }

    [Serializable]
    public struct BrakeLevel
    {
        [Tooltip("Brake torque at each braking wheel, newton metres.")]
        public float Torque;
        [Tooltip("What this level costs from the one below.")]
        public int Price;
    }

    [Serializable]
    public struct HandlingLevel
    {
        [Tooltip("The front wheels' full lock, degrees.")]
        public float SteerAngle;
        [Tooltip("The tyres' side grip against RCCP's own, 1 as built.")]
        public float Grip;
        [Tooltip("What this level costs from the one below.")]
        public int Price;
    }

    /// <summary>
    /// This struct is not [Serializable], so Unity neither shows nor saves it. A default
    /// VehicleStats has Grip 0, not the 1 a car has as built.
    /// </summary>
    public struct VehicleStats
    {
        public float Torque;
        public float TopSpeed;
        public float BrakeTorque;
        public float SteerAngle;
        public float Grip;
    }
}
