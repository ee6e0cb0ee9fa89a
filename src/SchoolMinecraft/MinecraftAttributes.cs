/*
 * Holds movement tuning for one entity as plain serializable fields with defaults. There is no
 * logic here, so how the values combine is decided by the code that reads them.
 */
using System;
using UnityEngine;

namespace SchoolMinecraft
{
	[Serializable]
	public class MinecraftAttributes
	{
		public float movementSpeed = 0.1f;

		public float flyingSpeed = 0.05f;

		public float sneakingSpeed = 0.3f;

		public float jumpStrength = 0.42f;

		public float stepHeight = 0.6f;

		/// <summary>
		/// Left unassigned, so it starts at 0, as do bounciness and the int levels below.
		/// </summary>
		public float waterEfficiency;

		public float movementEfficiency;

		public float airDragModifier = 1f;

		public float frictionModifier = 1f;

		public float bounciness;

		/// <summary>
		/// Double, unlike the float speeds, so it can be used with DVec arithmetic without a cast.
		/// </summary>
		public double gravity = 0.08;

		public double safeFallDistance = 3.0;

		public float knockbackResistance = 0f;

		public int jumpBoost;

		public int speedLevel;

		public int slownessLevel;

		public int levitationLevel;

		public bool slowFalling;

		public bool dolphinsGrace;

		public bool blindness;

		public bool elytraEquipped;

		public bool usingItem;

		public float itemUseMultiplier = 1f;

		public bool itemAllowsSprint;
	}
}
