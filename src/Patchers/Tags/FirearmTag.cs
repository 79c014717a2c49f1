/*
 * Per-firearm component that remembers when a manual charge, handle slap or shot last happened,
 * and which AudioEvent belongs to each circumstance. The Fire prefix calls OnShot. The getters
 * pick the event of the most recent circumstance seen within 250 ms and clear the timestamps they
 * read, so each recorded circumstance serves a single lookup.
 */
using FistVR;
using Cyneno.SideloaderMint.Common;
using System.Linq;
using UnityEngine;

namespace Cyneno.SideloaderMint.Patchers.Tags
{
	internal class FirearmTag : MonoBehaviour
	{
		private AudioEvent _boltSlideForwardAfterManualChargeAudioEvent;
		private AudioEvent _boltSlideForwardAfterHandleSlapAudioEvent;
		private AudioEvent _boltSlideForwardAfterShotAudioEvent;
		private AudioEvent _handleForwardAfterHandleSlapAudioEvent;

		/// <summary>
		/// Times are Time.time seconds, and null means no pending circumstance.
		/// </summary>
		private float? _lastManualChargeTime;
		private float? _lastHandleSlapTimeSlideForward;
		/// <summary>
		/// A handle slap keeps separate timestamps for slide-forward and handle-forward because
		/// each getter clears only its own.
		/// </summary>
		private float? _lastHandleSlapTimeHandleForward;
		private float? _lastShotTime;

		private const double CircumstanceValidityTimeSpanMillis = 250;

		public void SaveBoltSlideForwardCircumstanceAudioEvent(AudioEvent audioEvent, Model.BoltSlideForwardCircumstance.Value circumstance)
		{
			switch (circumstance)
			{
				case Model.BoltSlideForwardCircumstance.Value.Shot:
					{
						_boltSlideForwardAfterShotAudioEvent = audioEvent;

						break;
					}

				case Model.BoltSlideForwardCircumstance.Value.HandleSlap:
					{
						_boltSlideForwardAfterHandleSlapAudioEvent = audioEvent;

						break;
					}

				case Model.BoltSlideForwardCircumstance.Value.ManualCharge:
					{
						_boltSlideForwardAfterManualChargeAudioEvent = audioEvent;

						break;
					}

				default: break;
			}
		}

		public void SaveHandleForwardCircumstanceAudioEvent(AudioEvent audioEvent, Model.HandleForwardCircumstance.Value circumstance)
		{
			switch (circumstance)
			{
				case Model.HandleForwardCircumstance.Value.HandleSlap:
					{
						_handleForwardAfterHandleSlapAudioEvent = audioEvent;

						break;
					}

				default: break;
			}
		}

		public void OnManualCharge()
		{
			_lastManualChargeTime = Time.time;

			// A manual charge cancels a pending handle-slap handle-forward, but not the slap's
			// slide-forward time.
			_lastHandleSlapTimeHandleForward = null;
		}

		public void OnHandleSlap()
		{
			_lastHandleSlapTimeSlideForward = Time.time;
			_lastHandleSlapTimeHandleForward = Time.time;
		}

		public void OnShot()
		{
			_lastShotTime = Time.time;
		}

		public AudioEvent GetLatestSlideForwardCircumstanceAudioEvent()
		{
			var timeInfo = new[]
			{
				new
				{
					AudioEvent = _boltSlideForwardAfterManualChargeAudioEvent,
					LastTime = _lastManualChargeTime
				},
				new
				{
					AudioEvent = _boltSlideForwardAfterHandleSlapAudioEvent,
					LastTime = _lastHandleSlapTimeSlideForward
				},
				new
				{
					AudioEvent = _boltSlideForwardAfterShotAudioEvent,
					LastTime = _lastShotTime
				}
			};

			// Example: with a shot at 10.00 s, a slap at 10.10 s and a query at 10.20 s, both are
			// kept (200 and 100 ms old) and the slap's event is returned. At 10.30 s, the shot is
			// 300 ms old and drops out. Ties keep array order because OrderByDescending is stable.
			var latestAudioEvent = timeInfo
				.Where(info => IsValidLastTime(info.LastTime))
				.OrderByDescending(info => info.LastTime)
				.ToList();

			// The times are cleared even when nothing matched, so stale times never apply to a
			// later lookup.
			_lastManualChargeTime = null;
			_lastHandleSlapTimeSlideForward = null;
			_lastShotTime = null;

			if (latestAudioEvent.Count == 0)
			{
				return null;
			}

			// The entry chosen by time may carry a null AudioEvent if nothing was saved for that
			// circumstance.
			return latestAudioEvent.First().AudioEvent;
		}

		public AudioEvent GetLatestHandleForwardCircumstanceAudioEvent()
		{
			var timeInfo = new[]
			{
				new
				{
					AudioEvent = _handleForwardAfterHandleSlapAudioEvent,
					LastTime = _lastHandleSlapTimeHandleForward
				}
			};

			var latestAudioEvent = timeInfo
				.Where(info => IsValidLastTime(info.LastTime))
				.OrderByDescending(info => info.LastTime)
				.ToList();

			_lastHandleSlapTimeHandleForward = null;

			if (latestAudioEvent.Count == 0)
			{
				return null;
			}

			return latestAudioEvent.First().AudioEvent;
		}

		private static bool IsValidLastTime(float? time)
		{
			if (!time.HasValue)
			{
				return false;
			}

			// Converts seconds to milliseconds. The bound is exclusive, so a time exactly 250 ms
			// old is already invalid.
			var spanMillis = (Time.time - time) * 1000f;

			return spanMillis < CircumstanceValidityTimeSpanMillis;
		}

		public override string ToString()
		{
			return StringUtils.FormatTypeProperties(nameof(FirearmTag),
				$"{nameof(_lastManualChargeTime)}: {_lastManualChargeTime}",
				$"{nameof(_lastHandleSlapTimeSlideForward)}: {_lastHandleSlapTimeSlideForward}",
				$"{nameof(_lastShotTime)}: {_lastShotTime}",
				$"{nameof(_lastHandleSlapTimeHandleForward)}: {_lastHandleSlapTimeHandleForward}");
		}
	}
}
