using System.Linq;
using Xunit;

namespace TheFather.Tests
{
    public class AppearingTests
    {
        [Fact]
        public void HeRisesInFrontOfThePlayer_OnEnteringABreakroom()
        {
            var g = new Game(Game.Pool("BarnacleQuest")).Play("go storage;wait 5;look 0");
            // Entering a breakroom logs the level, region and breakroom flag before he rises.
            Assert.Contains("entered level 'Silos_Storage' / 'Storage', region 'silos', subregion '' (breakroom: True)", g.Log);
            Assert.Contains("You see: The Father (5.7 m)", g.Log);
        }

        [Fact]
        public void OncePerBreakroom_NeverTwoAtOnce_AndANewRunStartsOver()
        {
            // With an empty config the defaults apply, including his appearance at the Silos
            // start.
            var g = new Game("").Play("wait 4;look 0;go storage;wait 5;look 0;go hub;wait 5;look 0;go storage;wait 8;look 0;restart;wait 5;look 0");
            // Silos start; the storage room while the first is still around; the hub; the storage room again; a new run.
            Assert.Equal("You see: The Father (5.7 m)|You see nothing in particular.|You see: The Father (5.7 m)|You see nothing in particular.|You see: The Father (5.7 m)",
                         string.Join("|", System.Text.RegularExpressions.Regex.Matches(g.Log, "You see.*").Select(m => m.Value)));
            // The start and the restart each begin a new run.
            Assert.Equal(2, g.Count("The Father: new run."));
        }

        [Fact]
        public void AFailedSpawn_IsTriedSixTimes()
        {
            // The vent has no clear floor; after six tries within 20 s he stops trying and never
            // shows.
            var g = new Game(Game.Pool("BarnacleQuest")).Play("go vent;wait 20;look 0");
            Assert.Equal(6, g.Count("No clear floor spot for The Father here."));
            Assert.Contains("You see nothing in particular.", g.Log);
        }

        [Fact]
        public void Breakrooms_AreFlagged_Tagged_OrNamedByAKeyword()
        {
            // The trailing comma must not make every level a breakroom: tunnels still reads False.
            var g = new Game(Game.Pool("BarnacleQuest") + "BreakroomKeywords = interlude,").Play("go storage;wait 1;go hub;wait 1;go interlude;wait 1;go tunnels;wait 1");
            Assert.Contains("'Silos_Storage' / 'Storage', region 'silos', subregion '' (breakroom: True)", g.Log);
            Assert.Contains("'Pipeworks_Hub' / 'Hub', region 'pipeworks', subregion '' (breakroom: True)", g.Log);
            Assert.Contains("'Pipeworks_Interlude' / 'Interlude', region 'pipeworks', subregion '' (breakroom: True)", g.Log);
            Assert.Contains("'Pipeworks_Tunnels' / 'Tunnels', region 'pipeworks', subregion '' (breakroom: False)", g.Log);
        }
    }

    public class TalkTests
    {
        [Fact]
        public void HeSpeaksHisLinesInThePsychicText_InTextColor()
        {
            // TextColor in the [The Father] section replaces the colour tag on his spoken lines.
            var g = new Game(Game.Pool("BarnacleQuest") + "[The Father];TextColor = #33CC66").Play(Game.Meet("storage"));
            Assert.Contains("[#33CC66] Kill three of them barnacles before we meet again.", g.Log);
        }

        [Fact]
        public void GiftsArePinnedAtHisHand_UntilTaken()
        {
            // One take picks up all three grubs held at his hand, about 4 m ahead.
            var g = new Game(Game.Pool("GrubQuest")).Play(Game.Meet("camp") + ";look 0;take;inventory");
            Assert.Contains("You see: Slug Grub (4.", g.Log);
            Assert.Equal(3, g.Count("You take the Slug Grub."));
            Assert.Contains("You carry: Slug Grub, Slug Grub, Slug Grub", g.Log);
        }

        [Fact]
        public void UntakenGifts_GoWithHim()
        {
            // Quests and the Silos-start appearance are off, so only the spawned one gives gifts;
            // after the player is away for 12 s he is gone with them, and nothing is left to take.
            var g = new Game("[Quests];Enabled = false;AppearAtSilosStart = false").Play("spawnfather;wait 2.5;interact;wait 1;walk -20;wait 12;walk 20;take;look 0");
            Assert.Contains("Nothing within reach.\nYou see nothing in particular.", g.Log);
        }

        [Fact]
        public void HeLeaves_AfterTheTalk_OrWhenThePlayerStaysAway()
        {
            // After the talk he has left by the next look; a second spawn, left behind as the
            // player walks 40 m, is still seen looking back, then is gone 3 s later.
            var g = new Game(Game.Pool("BarnacleQuest")).Play(Game.Meet("storage") + ";wait 8;look 0;spawnfather;wait 2.5;walk 40;wait 2.5;look 180;wait 3;look 180");
            Assert.Contains("You see nothing in particular.\nThe Father rises.", g.Log);
            Assert.Contains("You see: The Father (3", g.Log);
            Assert.EndsWith("You see nothing in particular.\n", g.Log);
        }

        [Fact]
        public void TheTracker_ShowsTheQuestInTextColor_UnlessTurnedOff()
        {
            // The tracker line carries TextColor; with ShowTracker off the screen is empty, but
            // fatherquest still reports the quest.
            var shown = new Game(Game.Pool("BarnacleQuest") + "[The Father];TextColor = #33CC66").Play(Game.Meet("storage") + ";wait 8;screen");
            Assert.Contains("[#33CC66] THE FATHER: Kill barnacles before the next breakroom (0/3)", shown.Log);
            var hidden = new Game(Game.Pool("BarnacleQuest") + "ShowTracker = false").Play(Game.Meet("storage") + ";wait 8;screen;fatherquest");
            Assert.Contains("Nothing on screen.\nTHE FATHER: Kill barnacles", hidden.Log);
        }
    }
}
