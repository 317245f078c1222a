using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace TheFather.Tests
{
    /// <summary>Rules run in this process on the engine stand-in's frame loop; one class, so never at once.</summary>
    public class InProcessTests
    {
        static void Run(float seconds)
        {
            // Steps at a fixed 30 frames per second, so Run(2.5f) is 75 frames of 1/30 s each.
            for (int i = 0; i < seconds * 30f; i++) PlayerLoop.RunFrame(1f / 30f);
        }

        [Fact]
        public void Animator_PlaysAClipOnceThenTheQueue_LoopsLoopingClips_PlayDropsTheQueue()
        {
            var data = FatherData.Load(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "father.bin")));
            FatherBuilder.Build(data, 0.42f, null, out FatherAnimator anim, out Transform[] points);
            var finished = new List<string>();
            anim.ClipFinished += finished.Add;
            anim.Play("Emerge");
            anim.Queue("Idle");
            // Before any frame runs, Play has already posed the first bone at the start of Emerge;
            // 2.5 s later it sits at 0.
            Assert.Equal(-8.4f, anim.Bones[0].localPosition.y, 3);
            Run(2.5f);
            Assert.Equal(new[] { "Emerge" }, finished);
            Assert.Equal("Idle", anim.Current);
            Assert.Equal(0f, anim.Bones[0].localPosition.y, 3);
            Run(3f);
            // Idle loops, so three more seconds of it add no finish event.
            Assert.Equal(new[] { "Emerge" }, finished);
            // Play after Queue drops the queued Idle, so once OfferHand ends it stays current.
            anim.Queue("Idle");
            anim.Play("OfferHand");
            Run(1f);
            Assert.Equal(new[] { "Emerge", "OfferHand" }, finished);
            Assert.Equal("OfferHand", anim.Current);
            // An unknown clip name leaves the current clip as it is.
            anim.Play("NoSuchClip");
            Assert.Equal("OfferHand", anim.Current);
        }

        [Fact]
        public void WithoutTheGameUI_HisTextAndTheTracker_FallBackToIMGUI()
        {
            Plugin.Log = new ManualLogSource("The Father");
            Plugin.TextTime = new ConfigEntry<float> { Value = 5f };
            Plugin.TextColor = new ConfigEntry<string> { Value = "#33CC66" };
            Plugin.ShowTracker = new ConfigEntry<bool> { Value = true };
            Quests.Current = Quests.Q.Barnacles;
            Quests.Target = 3;
            FatherVoice.Say("Hello, kid.");
            HUD.Update();
            Run(0.1f);
            // The expected colour is parsed the same way, so the label pairs compare equal.
            ColorUtility.TryParseHtmlString("#33CC66", out var col);
            Assert.Contains(new KeyValuePair<string, Color>("Hello, kid.", col), GUI.labels);
            Assert.Contains(new KeyValuePair<string, Color>("THE FATHER: Kill barnacles before the next breakroom (0/3)", col), GUI.labels);
        }
    }
}
