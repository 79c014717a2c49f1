/*
 * Copies, reads and overwrites the AudioEvent slots of a firearm audio set. DeepCopy builds a new
 * set with its scalar settings assigned directly and each AudioEvent field passed through
 * AudioEvent.DeepCopy, so editing the copy's clip lists leaves the original untouched.
 * GetAudioEventBy maps a GunEvent.Value to the matching slot, and ReplaceAudioEventBy writes a
 * slot back. ReplaceAudioEventBy accepts just the two forward-movement events, and any other value
 * throws in either method.
 */
using FistVR;
using Cyneno.SideloaderMint.Model;
using System;
using UnityEngine;

namespace Cyneno.SideloaderMint.Patchers.Extensions
{
	internal static class FVRFirearmAudioSetExtensions
	{
		public static FVRFirearmAudioSet DeepCopy(this FVRFirearmAudioSet original)
		{
			// A ScriptableObject is created through CreateInstance rather than new, and each
			// serialized value is then filled in by hand below.
			FVRFirearmAudioSet copy = ScriptableObject.CreateInstance<FVRFirearmAudioSet>();

			// Name and hideFlags are Unity object properties, copied first so the copy carries the
			// original's name.
			copy.name = original.name;
			copy.hideFlags = original.hideFlags;

			copy.Loudness_Primary = original.Loudness_Primary;
			copy.Loudness_Suppressed = original.Loudness_Suppressed;
			copy.Loudness_OperationMult = original.Loudness_OperationMult;

			// FTP is assigned as-is, without any deep copy.
			copy.FTP = original.FTP;

			// AudioEvent.DeepCopy keeps a null slot null and gives a filled slot its own clip
			// list, while the AudioClip objects stay shared with the original.
			copy.Shots_Main = original.Shots_Main.DeepCopy();
			copy.Shots_Suppressed = original.Shots_Suppressed.DeepCopy();
			copy.Shots_LowPressure = original.Shots_LowPressure.DeepCopy();

			copy.TailPitchMod_Main = original.TailPitchMod_Main;
			copy.TailPitchMod_Suppressed = original.TailPitchMod_Suppressed;
			copy.TailPitchMod_LowPressure = original.TailPitchMod_LowPressure;

			copy.TailConcurrentLimit = original.TailConcurrentLimit;

			copy.UsesTail_Main = original.UsesTail_Main;
			copy.UsesTail_Suppressed = original.UsesTail_Suppressed;

			copy.UsesLowPressureSet = original.UsesLowPressureSet;

			// Bolt, breach, handle, magazine, cover, stock, bipod and belt events are duplicated
			// the same way, one AudioEvent.DeepCopy per slot.
			copy.BoltRelease = original.BoltRelease.DeepCopy();
			copy.BoltSlideBack = original.BoltSlideBack.DeepCopy();
			copy.BoltSlideBackHeld = original.BoltSlideBackHeld.DeepCopy();
			copy.BoltSlideBackLocked = original.BoltSlideBackLocked.DeepCopy();
			copy.BoltSlideForward = original.BoltSlideForward.DeepCopy();
			copy.BoltSlideForwardHeld = original.BoltSlideForwardHeld.DeepCopy();
			copy.BreachOpen = original.BreachOpen.DeepCopy();
			copy.BreachClose = original.BreachClose.DeepCopy();

			copy.BeltBulletSet = original.BeltBulletSet.DeepCopy();

			copy.CatchOnSear = original.CatchOnSear.DeepCopy();
			copy.ChamberManual = original.ChamberManual.DeepCopy();
			copy.FireSelector = original.FireSelector.DeepCopy();

			copy.HammerHit = original.HammerHit.DeepCopy();
			copy.HandleBack = original.HandleBack.DeepCopy();
			copy.HandleBackEmpty = original.HandleBackEmpty.DeepCopy();
			copy.HandleForward = original.HandleForward.DeepCopy();
			copy.HandleForwardEmpty = original.HandleForwardEmpty.DeepCopy();
			copy.HandleUp = original.HandleUp.DeepCopy();
			copy.HandleDown = original.HandleDown.DeepCopy();
			copy.HandleGrab = original.HandleGrab.DeepCopy();

			copy.MagazineIn = original.MagazineIn.DeepCopy();
			copy.MagazineOut = original.MagazineOut.DeepCopy();
			copy.MagazineInsertRound = original.MagazineInsertRound.DeepCopy();
			copy.MagazineEjectRound = original.MagazineEjectRound.DeepCopy();

			copy.Prefire = original.Prefire.DeepCopy();
			copy.Safety = original.Safety.DeepCopy();
			copy.TriggerReset = original.TriggerReset.DeepCopy();

			copy.TopCoverRelease = original.TopCoverRelease.DeepCopy();
			copy.TopCoverUp = original.TopCoverUp.DeepCopy();
			copy.TopCoverDown = original.TopCoverDown.DeepCopy();

			copy.StockOpen = original.StockOpen.DeepCopy();
			copy.StockClosed = original.StockClosed.DeepCopy();

			copy.BipodOpen = original.BipodOpen.DeepCopy();
			copy.BipodClosed = original.BipodClosed.DeepCopy();

			copy.BeltGrab = original.BeltGrab.DeepCopy();
			copy.BeltRelease = original.BeltRelease.DeepCopy();
			copy.BeltSeat = original.BeltSeat.DeepCopy();
			copy.BeltSettle = original.BeltSettle.DeepCopy();
			// BeltSettlingLimit is the last plain value, and any field of the set not named in
			// this method keeps the default from CreateInstance.
			copy.BeltSettlingLimit = original.BeltSettlingLimit;

			return copy;
		}

		/// <summary>
		/// Returns the set's own AudioEvent object, not a copy, so changes made through the result
		/// show up in clipSet. The result is null when that slot is empty.
		/// </summary>
		public static AudioEvent GetAudioEventBy(this FVRFirearmAudioSet clipSet, GunEvent.Value gunEvent)
		{
			AudioEvent audioEvent;

			// Each case reads the field with the same name as the enum value. For example,
			// GunEvent.Value.HammerHit returns clipSet.HammerHit.
			switch (gunEvent)
			{
				// The three shot variants map to the main, suppressed and low-pressure shot events
				// respectively.
				case GunEvent.Value.Shot:
					{
						audioEvent = clipSet.Shots_Main;

						break;
					}

				case GunEvent.Value.ShotSuppressed:
					{
						audioEvent = clipSet.Shots_Suppressed;

						break;
					}

				case GunEvent.Value.ShotLowPressure:
					{
						audioEvent = clipSet.Shots_LowPressure;

						break;
					}

				case GunEvent.Value.BoltRelease:
					{
						audioEvent = clipSet.BoltRelease;

						break;
					}

				case GunEvent.Value.BoltSlideBack:
					{
						audioEvent = clipSet.BoltSlideBack;

						break;
					}

				case GunEvent.Value.BoltSlideBackHeld:
					{
						audioEvent = clipSet.BoltSlideBackHeld;

						break;
					}

				case GunEvent.Value.BoltSlideBackLocked:
					{
						audioEvent = clipSet.BoltSlideBackLocked;

						break;
					}

				case GunEvent.Value.BoltSlideForward:
					{
						audioEvent = clipSet.BoltSlideForward;

						break;
					}

				case GunEvent.Value.BoltSlideForwardHeld:
					{
						audioEvent = clipSet.BoltSlideForwardHeld;

						break;
					}

				case GunEvent.Value.BreachOpen:
					{
						audioEvent = clipSet.BreachOpen;

						break;
					}

				case GunEvent.Value.BreachClose:
					{
						audioEvent = clipSet.BreachClose;

						break;
					}

				case GunEvent.Value.BeltBulletSet:
					{
						audioEvent = clipSet.BeltBulletSet;

						break;
					}

				case GunEvent.Value.CatchOnSear:
					{
						audioEvent = clipSet.CatchOnSear;

						break;
					}

				case GunEvent.Value.ChamberManual:
					{
						audioEvent = clipSet.ChamberManual;

						break;
					}

				case GunEvent.Value.FireSelector:
					{
						audioEvent = clipSet.FireSelector;

						break;
					}

				case GunEvent.Value.HammerHit:
					{
						audioEvent = clipSet.HammerHit;

						break;
					}

				case GunEvent.Value.HandleBack:
					{
						audioEvent = clipSet.HandleBack;

						break;
					}

				case GunEvent.Value.HandleBackEmpty:
					{
						audioEvent = clipSet.HandleBackEmpty;

						break;
					}

				case GunEvent.Value.HandleForward:
					{
						audioEvent = clipSet.HandleForward;

						break;
					}

				case GunEvent.Value.HandleForwardEmpty:
					{
						audioEvent = clipSet.HandleForwardEmpty;

						break;
					}

				case GunEvent.Value.HandleUp:
					{
						audioEvent = clipSet.HandleUp;

						break;
					}

				case GunEvent.Value.HandleDown:
					{
						audioEvent = clipSet.HandleDown;

						break;
					}

				case GunEvent.Value.HandleGrab:
					{
						audioEvent = clipSet.HandleGrab;

						break;
					}

				case GunEvent.Value.MagazineOut:
					{
						audioEvent = clipSet.MagazineOut;

						break;
					}

				case GunEvent.Value.MagazineIn:
					{
						audioEvent = clipSet.MagazineIn;

						break;
					}

				case GunEvent.Value.MagazineInsertRound:
					{
						audioEvent = clipSet.MagazineInsertRound;

						break;
					}

				case GunEvent.Value.MagazineEjectRound:
					{
						audioEvent = clipSet.MagazineEjectRound;

						break;
					}

				case GunEvent.Value.Prefire:
					{
						audioEvent = clipSet.Prefire;

						break;
					}

				case GunEvent.Value.Safety:
					{
						audioEvent = clipSet.Safety;

						break;
					}

				case GunEvent.Value.TriggerReset:
					{
						audioEvent = clipSet.TriggerReset;

						break;
					}

				case GunEvent.Value.TopCoverRelease:
					{
						audioEvent = clipSet.TopCoverRelease;

						break;
					}

				case GunEvent.Value.TopCoverUp:
					{
						audioEvent = clipSet.TopCoverUp;

						break;
					}

				case GunEvent.Value.TopCoverDown:
					{
						audioEvent = clipSet.TopCoverDown;

						break;
					}

				case GunEvent.Value.StockOpen:
					{
						audioEvent = clipSet.StockOpen;

						break;
					}

				case GunEvent.Value.StockClosed:
					{
						audioEvent = clipSet.StockClosed;

						break;
					}

				case GunEvent.Value.BipodOpen:
					{
						audioEvent = clipSet.BipodOpen;

						break;
					}

				case GunEvent.Value.BipodClosed:
					{
						audioEvent = clipSet.BipodClosed;

						break;
					}

				case GunEvent.Value.BeltGrab:
					{
						audioEvent = clipSet.BeltGrab;

						break;
					}

				case GunEvent.Value.BeltRelease:
					{
						audioEvent = clipSet.BeltRelease;

						break;
					}

				case GunEvent.Value.BeltSeat:
					{
						audioEvent = clipSet.BeltSeat;

						break;
					}

				case GunEvent.Value.BeltSettle:
					{
						audioEvent = clipSet.BeltSettle;

						break;
					}

				default:
					// A value without a case throws NotSupportedException instead of yielding
					// null, so a null result only ever means an empty slot.
					throw new NotSupportedException("Unsupported GunEvent");
			}

			// This is reached only through a case that assigned audioEvent, because the default
			// branch never falls through.
			return audioEvent;
		}

		/// <summary>
		/// Stores audioEvent in the slot for gunEvent without copying it, so the set and the caller
		/// then share that object. A null audioEvent empties the slot.
		/// </summary>
		public static void ReplaceAudioEventBy(this FVRFirearmAudioSet clipSet, GunEvent.Value gunEvent, AudioEvent audioEvent)
		{
			// Only BoltSlideForward and HandleForward are writable here, which are the two events
			// for which FirearmTag keeps circumstance-specific audio.
			switch (gunEvent)
			{
				case GunEvent.Value.BoltSlideForward:
					{
						clipSet.BoltSlideForward = audioEvent;

						break;
					}

				case GunEvent.Value.HandleForward:
					{
						clipSet.HandleForward = audioEvent;

						break;
					}

				default:
					// Every other event throws, leaving clipSet unchanged.
					throw new NotSupportedException("Unsupported GunEvent");
			}
		}
	}
}
