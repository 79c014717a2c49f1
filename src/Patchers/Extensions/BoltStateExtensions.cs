/*
 * Predicates over the bolt or slide state of closed-bolt weapons, handguns and tube-fed shotguns.
 * One set tells whether the bolt or slide is held open now, and the other whether it will be held
 * open after the coming shot.
 */
using FistVR;

namespace Cyneno.SideloaderMint.Patchers.Extensions
{
	internal static class BoltStateExtensions
	{
		public static bool IsBoltHeldOpen(this ClosedBoltWeapon firearm)
		{
			// Last-round hold-open counts only with a magazine attached (Unity's bool conversion
			// on the object), no round left in it and an empty chamber.
			return
				firearm.Bolt.IsBoltLocked()
				|| firearm.IsBoltCatchButtonHeld
				|| (firearm.Bolt.HasLastRoundBoltHoldOpen && firearm.Magazine && !firearm.Magazine.HasARound() && !firearm.Chamber.IsFull);
		}

		public static bool WillBoltBeHeldOpenAfterNextShot(this ClosedBoltWeapon firearm)
		{
			// Leaves out the lock and chamber tests, so it can be true while the chamber still
			// holds the round that is about to fire.
			return
				firearm.IsBoltCatchButtonHeld
				|| (firearm.Bolt.HasLastRoundBoltHoldOpen && firearm.Magazine && !firearm.Magazine.HasARound());
		}

		public static bool IsSlideHeldOpen(this Handgun handgun)
		{
			return
				(!ReferenceEquals(handgun, null) && handgun.DoesSafetyLockSlide && handgun.IsSafetyEngaged)
				|| handgun.IsSLideLockMechanismEngaged
				|| handgun.IsSlideCatchEngaged();
		}

		public static bool WillSlideBeHeldOpenAfterNextShot(this Handgun handgun)
		{
			return
				handgun.HasSlideRelease
				&& handgun.Magazine
				&& !handgun.Magazine.HasARound();
		}

		public static bool IsTubeFedShotgunBoltHeldOpen(this TubeFedShotgun shotgun)
		{
			// Any mode other than Automatic yields false.
			return
				shotgun.Mode == TubeFedShotgun.ShotgunMode.Automatic
				&& (
					shotgun.Bolt.m_isBoltLocked
					|| (shotgun.Bolt.HasLastRoundBoltHoldOpen && shotgun.Magazine && !shotgun.Magazine.HasARound() && !shotgun.Chamber.IsFull)
				);
		}

		public static bool WillTubeFedShotgunBoltBeHeldOpenAfterNextShot(this TubeFedShotgun shotgun)
		{
			return
				shotgun.Mode == TubeFedShotgun.ShotgunMode.Automatic
				&& (shotgun.Bolt.HasLastRoundBoltHoldOpen && shotgun.Magazine && !shotgun.Magazine.HasARound());
		}
	}
}
