/*
 * Describes the block and fluid surroundings at an entity's position as serializable fields, with
 * defaults for ordinary ground.
 */
using System;
using UnityEngine;

namespace SchoolMinecraft
{
	[Serializable]
	public class MinecraftEnvironment
	{
		public float friction = 0.6f;

		public float speedFactor = 1f;

		public float jumpFactor = 1f;

		public float bounce;

		/// <summary>
		/// Unassigned, so it starts as the enum's zero value.
		/// </summary>
		public FluidKind fluid;

		public double fluidDepth;

		public bool eyesInWater;

		public bool waterAtSwimHeight;

		public bool climbable;

		public bool scaffolding;

		public bool web;

		public bool powderSnow;

		public float frostSlowdown;

		/// <summary>
		/// A struct, so it starts as the zero vector (0,0,0).
		/// </summary>
		public DVec flow;
	}
}
