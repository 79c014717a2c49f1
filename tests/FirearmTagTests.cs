/*
 * Drives one FirearmTag per test through recorded circumstances and advancing frames, and checks
 * which saved AudioEvent its getters return. Each frame moves Time.time, so the age of a record is
 * counted in sixtieths of a second. Tests in the Plugin collection are not run in parallel with
 * each other.
 */
using System;
using System.Collections.Generic;
using Cyneno.SideloaderMint.Patchers.Tags;
using FistVR;
using UnityEngine;
using Xunit;
using C = Cyneno.SideloaderMint.Model.BoltSlideForwardCircumstance.Value;

namespace Cyneno.SideloaderMint.Tests;

[Collection("Plugin")]
public class FirearmTagTests(PluginFixture fixture)
{
    /// <summary>
    /// One distinct instance per circumstance, so Assert.Same shows which one a getter returned.
    /// </summary>
    private readonly Dictionary<C, AudioEvent> _events = new() { [C.ManualCharge] = new(), [C.HandleSlap] = new(), [C.Shot] = new() };
    private readonly AudioEvent _handleForward = new();

    public PluginFixture Fixture { get; } = fixture;

    private FirearmTag NewTag()
    {
        var tag = new GameObject("gun").AddComponent<FirearmTag>();
        foreach (var (circumstance, audioEvent) in _events)
            tag.SaveBoltSlideForwardCircumstanceAudioEvent(audioEvent, circumstance);
        tag.SaveHandleForwardCircumstanceAudioEvent(_handleForward, Model.HandleForwardCircumstance.Value.HandleSlap);
        return tag;
    }

    private static void Frames(int count) => PluginFixture.Capture(() =>
    {
        for (var i = 0; i < count; i++) EngineLoop.Frame();
    });

    private static void Record(FirearmTag tag, C circumstance)
    {
        if (circumstance == C.ManualCharge) tag.OnManualCharge();
        else if (circumstance == C.HandleSlap) tag.OnHandleSlap();
        else tag.OnShot();
    }

    /// <summary>
    /// With 0 frames between them, a charge and a slap share one time and the charge wins by order;
    /// one frame later, a slap beats the earlier shot.
    /// </summary>
    [Theory]
    [InlineData("Shot", 1, "HandleSlap", "HandleSlap")]
    [InlineData("ManualCharge", 0, "HandleSlap", "ManualCharge")]
    public void TheMostRecentCircumstanceWins_TiesKeepChargeSlapShotOrder(string first, int framesBetween, string second, string expected)
    {
        var tag = NewTag();
        Record(tag, Enum.Parse<C>(first));
        Frames(framesBetween);
        Record(tag, Enum.Parse<C>(second));

        Assert.Same(_events[Enum.Parse<C>(expected)], tag.GetLatestSlideForwardCircumstanceAudioEvent());
    }

    /// <summary>
    /// 14 frames are about 233 ms, still within 250 ms; 16 frames are about 267 ms, so the record
    /// is ignored.
    /// </summary>
    [Theory]
    [InlineData(14, true)]
    [InlineData(16, false)]
    public void ACircumstanceOlderThan250MillisecondsIsIgnored(int frames, bool used)
    {
        var tag = NewTag();
        tag.OnShot();
        Frames(frames);

        Assert.Same(used ? _events[C.Shot] : null, tag.GetLatestSlideForwardCircumstanceAudioEvent());
    }

    [Fact]
    public void ReadingConsumesEveryCircumstanceOfItsOwnKindOnly()
    {
        var tag = NewTag();
        tag.OnManualCharge();
        Frames(1);
        tag.OnShot();

        Assert.Same(_events[C.Shot], tag.GetLatestSlideForwardCircumstanceAudioEvent());
        // The first read took the shot and also cleared the older charge, so nothing is left for
        // slide forward.
        Assert.Null(tag.GetLatestSlideForwardCircumstanceAudioEvent());

        tag.OnHandleSlap();
        Assert.Same(_handleForward, tag.GetLatestHandleForwardCircumstanceAudioEvent());
        Assert.Null(tag.GetLatestHandleForwardCircumstanceAudioEvent());
        // Reading the handle-forward slap left the slide-forward slap in place.
        Assert.Same(_events[C.HandleSlap], tag.GetLatestSlideForwardCircumstanceAudioEvent());

        tag.OnHandleSlap();
        Assert.Same(_events[C.HandleSlap], tag.GetLatestSlideForwardCircumstanceAudioEvent());
        Assert.Same(_handleForward, tag.GetLatestHandleForwardCircumstanceAudioEvent());
    }

    [Fact]
    public void AManualChargeCancelsAPendingHandleForwardSlap_ButNotTheSlideForwardOne()
    {
        var tag = NewTag();
        tag.OnHandleSlap();
        Frames(1);
        tag.OnManualCharge();

        // The regex only checks that the slide-forward slap time still holds a number after the
        // charge.
        Assert.Matches(@"_lastHandleSlapTimeSlideForward: \d", tag.ToString());
        Assert.Null(tag.GetLatestHandleForwardCircumstanceAudioEvent());
    }
}
