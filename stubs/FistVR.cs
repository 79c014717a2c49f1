// Stand-in for the game's own types (namespaces FistVR and ModularWorkshop): the firearms, their parts,
// magazines and audio sets that the plugin reads and patches. Plain own code, written from the plugin's
// patches and the host example; playing an audio event writes a line instead of making a sound. Each
// patched method is declared on the type its patch names and is never inlined, so the patch catches it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public class FVRObject : ScriptableObject
    {
        public string ItemID;
    }

    public class AudioEvent
    {
        public List<AudioClip> Clips = new();
        public Vector2 VolumeRange = new(1f, 1f);
        public Vector2 PitchRange = new(1f, 1f);
        public Vector2 ClipLengthRange = new(1f, 1f);
    }

    /// <summary>Shots plays Shots_Main; every other name is a field of FVRFirearmAudioSet.</summary>
    public enum FirearmAudioEventType
    {
        Shots,
        BoltRelease,
        BoltSlideBack,
        BoltSlideBackHeld,
        BoltSlideBackLocked,
        BoltSlideForward,
        BoltSlideForwardHeld,
        BreachOpen,
        BreachClose,
        BeltBulletSet,
        CatchOnSear,
        ChamberManual,
        FireSelector,
        HammerHit,
        HandleBack,
        HandleBackEmpty,
        HandleForward,
        HandleForwardEmpty,
        HandleUp,
        HandleDown,
        HandleGrab,
        MagazineIn,
        MagazineOut,
        MagazineInsertRound,
        MagazineEjectRound,
        Prefire,
        Safety,
        TriggerReset,
        TopCoverRelease,
        TopCoverUp,
        TopCoverDown,
        StockOpen,
        StockClosed,
        BipodOpen,
        BipodClosed,
        BeltGrab,
        BeltRelease,
        BeltSeat,
        BeltSettle
    }

    public class FVRFirearmAudioSet : ScriptableObject
    {
        public float Loudness_Primary;
        public float Loudness_Suppressed;
        public float Loudness_OperationMult;
        public float FTP;
        public AudioEvent Shots_Main;
        public AudioEvent Shots_Suppressed;
        public AudioEvent Shots_LowPressure;
        public float TailPitchMod_Main;
        public float TailPitchMod_Suppressed;
        public float TailPitchMod_LowPressure;
        public int TailConcurrentLimit;
        public bool UsesTail_Main;
        public bool UsesTail_Suppressed;
        public bool UsesLowPressureSet;
        public AudioEvent BoltRelease;
        public AudioEvent BoltSlideBack;
        public AudioEvent BoltSlideBackHeld;
        public AudioEvent BoltSlideBackLocked;
        public AudioEvent BoltSlideForward;
        public AudioEvent BoltSlideForwardHeld;
        public AudioEvent BreachOpen;
        public AudioEvent BreachClose;
        public AudioEvent BeltBulletSet;
        public AudioEvent CatchOnSear;
        public AudioEvent ChamberManual;
        public AudioEvent FireSelector;
        public AudioEvent HammerHit;
        public AudioEvent HandleBack;
        public AudioEvent HandleBackEmpty;
        public AudioEvent HandleForward;
        public AudioEvent HandleForwardEmpty;
        public AudioEvent HandleUp;
        public AudioEvent HandleDown;
        public AudioEvent HandleGrab;
        public AudioEvent MagazineIn;
        public AudioEvent MagazineOut;
        public AudioEvent MagazineInsertRound;
        public AudioEvent MagazineEjectRound;
        public AudioEvent Prefire;
        public AudioEvent Safety;
        public AudioEvent TriggerReset;
        public AudioEvent TopCoverRelease;
        public AudioEvent TopCoverUp;
        public AudioEvent TopCoverDown;
        public AudioEvent StockOpen;
        public AudioEvent StockClosed;
        public AudioEvent BipodOpen;
        public AudioEvent BipodClosed;
        public AudioEvent BeltGrab;
        public AudioEvent BeltRelease;
        public AudioEvent BeltSeat;
        public AudioEvent BeltSettle;
        public int BeltSettlingLimit;
    }

    public class FVRFirearmMagazineAudioSet : ScriptableObject
    {
        public AudioEvent MagazineIn;
        public AudioEvent MagazineOut;
        public AudioEvent MagazineInsertRound;
        public AudioEvent MagazineEjectRound;
    }

    public class FVRFireArmChamber
    {
        public bool IsFull;
    }

    public class FVRFireArmMagazine : MonoBehaviour
    {
        public FVRObject ObjectWrapper;
        public bool UsesOverrideInOut;
        public int m_numRounds;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
        }

        public bool HasARound() => m_numRounds > 0;
    }

    public class FVRFireArm : MonoBehaviour
    {
        public FVRObject ObjectWrapper;
        public FVRFirearmAudioSet AudioClipSet;
        public FVRFireArmMagazine Magazine;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fire() => PlayAudioEvent(FirearmAudioEventType.Shots);

        /// <summary>Writes the firearm's ItemID, the type, each clip and the event's ranges.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAudioEvent(FirearmAudioEventType eType)
        {
            var audioEvent = eType == FirearmAudioEventType.Shots
                ? AudioClipSet.Shots_Main
                : (AudioEvent)typeof(FVRFirearmAudioSet).GetField(eType.ToString()).GetValue(AudioClipSet);
            var clips = audioEvent?.Clips.Select(clip => $"{clip.name} ({clip.samples} samples, {clip.frequency} Hz)");

            Console.WriteLine(audioEvent == null
                ? $"[{ObjectWrapper.ItemID}] {eType}: no audio event"
                : $"[{ObjectWrapper.ItemID}] {eType}: {string.Join(", ", clips)}; volume {audioEvent.VolumeRange}, pitch {audioEvent.PitchRange}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadMag(FVRFireArmMagazine mag)
        {
            Magazine = mag;
            if (mag.UsesOverrideInOut)
                Console.WriteLine($"[{ObjectWrapper.ItemID}] MagazineIn: the magazine '{mag.ObjectWrapper.ItemID}' plays its own sound");
            else PlayAudioEvent(FirearmAudioEventType.MagazineIn);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectMag()
        {
            PlayAudioEvent(FirearmAudioEventType.MagazineOut);
            Magazine = null;
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public ClosedBolt Bolt;
        public FVRFireArmChamber Chamber = new();
        public bool IsBoltCatchButtonHeld;
    }

    public class ClosedBolt : MonoBehaviour
    {
        public ClosedBoltWeapon Weapon;
        public bool HasLastRoundBoltHoldOpen;

        /// <summary>This stand-in's bolt has no catch to lock it.</summary>
        public bool IsBoltLocked() => false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInteraction()
        {
        }
    }

    public class ClosedBoltHandle : MonoBehaviour
    {
        public ClosedBoltWeapon Weapon;
        public bool m_hasRotCatch;
        public bool IsSlappable;
        public bool m_isAtLockAngle;

        /// <summary>
        /// Takes no hand and has an empty body. The game's UpdateInteraction is given the hand
        /// holding the part and moves the part with it. The same holds for the other empty
        /// UpdateInteraction and EndInteraction methods here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInteraction()
        {
        }

        /// <summary>A slappable handle with a rotating catch at its lock angle is slapped out of it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateHandle()
        {
            if (m_hasRotCatch && IsSlappable && m_isAtLockAngle) m_isAtLockAngle = false;
        }
    }

    public class Handgun : FVRFireArm
    {
        public bool DoesSafetyLockSlide;
        public bool IsSafetyEngaged;
        public bool IsSLideLockMechanismEngaged;
        public bool HasSlideRelease;

        /// <summary>This stand-in's slide has no catch.</summary>
        public bool IsSlideCatchEngaged() => false;
    }

    public class HandgunSlide : MonoBehaviour
    {
        public Handgun Handgun;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndInteraction()
        {
        }
    }

    public class TubeFedShotgun : FVRFireArm
    {
        public enum ShotgunMode
        {
            PumpMode,
            Automatic
        }

        public ShotgunMode Mode;
        public TubeFedShotgunBolt Bolt;
        public FVRFireArmChamber Chamber = new();
    }

    public class TubeFedShotgunBolt : MonoBehaviour
    {
        public TubeFedShotgun Shotgun;
        public bool IsHeld;
        public bool m_isBoltLocked;
        public bool HasLastRoundBoltHoldOpen;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateBolt()
        {
        }
    }

    public class TubeFedShotgunHandle : MonoBehaviour
    {
        public TubeFedShotgun Shotgun;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateInteraction()
        {
        }
    }
}

namespace ModularWorkshop
{
    public class ModularBarrelExtension : MonoBehaviour
    {
        private FistVR.FVRFireArm _firearm;

        /// <summary>For the host: the part is mounted on this firearm.</summary>
        public void AttachTo(FistVR.FVRFireArm firearm) => _firearm = firearm;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnablePart()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisablePart()
        {
        }
    }
}
