/*
 * Plays each of his four quest kinds through scripted visits, from a pool of quest settings, and
 * checks the spoken lines, tracker text and rewards in the log. Each test covers a quest's
 * counting rule, its success or failure at a later meeting, and what is given or taken.
 * GrubTerritory checks that the grub quest replaces an open fetch quest unless that quest is
 * completed first.
 */
using Xunit;

namespace TheFather.Tests
{
    public class QuestTests
    {
        [Fact]
        public void GrubQuest_EachGrubTheMotherGrabsCounts_ThenPraiseAndAnActivatedTrinket()
        {
            // Meetings in storage and then the camp are followed by three grubs thrown in the
            // nest; the tracker is read after the second and third throws, and the hub meeting
            // pays out.
            var g = new Game(Game.Pool("GrubQuest")).Play(Game.Meet("storage") + ";wait 6;" + Game.Meet("camp")
                + ";take;wait 10;go nest;throw grub;throw grub;fatherquest;throw grub;fatherquest;" + Game.Meet("hub") + ";wait 5;inventory");
            Assert.Contains("[#C8141E] ...", g.Log);
            Assert.Contains("THE FATHER: Give the Mother 3 grubs (2/3)", g.Log);
            Assert.Contains("THE FATHER: Give the Mother 3 grubs (3/3) - done! Find him in a breakroom", g.Log);
            Assert.Matches("(You did good, kid.|Not bad. Not bad at all.|Knew I could count on ya.)", g.Log);
            var trinket = System.Text.RegularExpressions.Regex.Match(g.Log, "The Father gave trinket: (.*)").Groups[1].Value;
            // The trinket isn't fixed, so the check follows whichever one the log names: a
            // Climbing Kit shows as a carried Piton, Iron Grip as a perk, anything else as a
            // pouch.
            Assert.Contains(trinket == "Climbing Kit" ? "You carry: Piton" : trinket == "Iron Grip" ? "Perks: Iron Grip" : "Pouches: 1", g.Log);
        }

        [Fact]
        public void BarnacleQuest_CountsEachBarnacleOnce_FailsAtTheNextBreakroom_CompletesOnTarget()
        {
            var g = new Game(Game.Pool("BarnacleQuest")).Play(Game.Meet("storage") + ";wait 8;go tunnels;kill barnacle_1;kill barnacle_1;wait 1;fatherquest;"
                + Game.Meet("hub") + ";wait 10;go tunnels;kill barnacle_2;kill barnacle_3;kill zombie;wait 1;fatherquest");
            // Killing barnacle_1 twice logs one kill.
            Assert.Equal(1, g.Count("Barnacle killed: Barnacle_1"));
            Assert.Contains("THE FATHER: Kill barnacles before the next breakroom (1/3)", g.Log);
            // One of three by the hub meeting fails the quest; the three kills after it, the
            // zombie included, complete the next one.
            Assert.Contains("The Father's quest failed: barnacles", g.Log);
            Assert.Contains("[#C8141E] Only 1 barnacles? You let me down.", g.Log);
            Assert.Contains("THE FATHER: Kill barnacles before the next breakroom (3/3) - done!", g.Log);
        }

        [Fact]
        public void FetchQuest_IsDroppedAfterGiveUpAfterMeetings_AndTheItemIsTakenAtTheTalk()
        {
            // With GiveUpAfterMeetings = 1 the first fetch quest is dropped at the hub meeting.
            // The flare given afterwards shows as held in the tracker and is gone from the
            // inventory after the interlude meeting.
            var g = new Game(Game.Pool("FetchQuest") + "FetchItems = flare;GiveUpAfterMeetings = 1")
                .Play(Game.Meet("storage") + ";wait 8;" + Game.Meet("hub") + ";wait 10;give flare;fatherquest;" + Game.Meet("interlude") + ";wait 3;inventory");
            Assert.Contains("Bring me a Flare. Buy it, find it, I don't care. I'll be waitin'.", g.Log);
            Assert.Contains("[#C8141E] Forget it. I'll find someone else.", g.Log);
            Assert.Contains("THE FATHER: Bring him a Flare (you have it)", g.Log);
            Assert.Matches("(You did good, kid.|Not bad. Not bad at all.|Knew I could count on ya.)", g.Log);
            Assert.DoesNotMatch("You carry:.*Flare", g.Log);
        }

        [Fact]
        public void GrubTerritory_PreemptsAnOpenQuest()
        {
            // Meeting in the grub camp while the fetch quest is open replaces it with the grub
            // quest.
            var g = new Game(Game.Pool("FetchQuest", "GrubQuest")).Play(Game.Meet("storage") + ";wait 8;" + Game.Meet("camp") + ";wait 1;fatherquest");
            Assert.Contains("[#C8141E] Forget that other thing. This is more important.", g.Log);
            Assert.Contains("THE FATHER: Give the Mother 3 grubs (0/3)", g.Log);
            // Here the flare is already held at the camp meeting, so the fetch quest completes
            // first and the grub quest follows without the 'Forget' line.
            var carried = new Game(Game.Pool("FetchQuest", "GrubQuest") + "FetchItems = flare")
                .Play(Game.Meet("storage") + ";wait 8;give flare;" + Game.Meet("camp") + ";wait 12;inventory");
            Assert.DoesNotContain("Forget that other thing.", carried.Log);
            Assert.Matches("(You did good, kid.|Not bad. Not bad at all.|Knew I could count on ya.)", carried.Log);
            Assert.Contains("The Father gave a quest: Grubs (target 3)", carried.Log);
            Assert.DoesNotMatch("You carry:.*Flare", carried.Log);
        }

        [Fact]
        public void BuddyQuest_KeptTillTheNextRegion_LostWhenDeadOrLeftBehind()
        {
            // The buddy appears frozen in front of the player, is carried to the next region, then
            // is dropped and seen unfrozen.
            var kept = new Game(Game.Pool("BuddyQuest")).Play(Game.Meet("storage") + ";look 0;take;wait 10;go hub;wait 1;fatherquest;drop buddy;look 0 45");
            Assert.Contains("You see: frozen Calming Buddy (4.", kept.Log);
            Assert.Contains("You see: Calming Buddy (", kept.Log);
            Assert.Contains("THE FATHER: Keep the Calming Buddy safe until the next region - done!", kept.Log);
            // Killing the first buddy fails that quest; the one from the hub meeting fails when
            // the player walks 20 m away and waits, hence two failures.
            var lost = new Game(Game.Pool("BuddyQuest")).Play(Game.Meet("storage") + ";take;drop buddy;kill buddy;wait 10;"
                + Game.Meet("hub") + ";walk -20;wait 16;fatherquest");
            Assert.Contains("[#C8141E] You lost it... didn't you.", lost.Log);
            Assert.Equal(2, lost.Count("The Father's quest failed: lost"));
            // The last command, fatherquest, still reports the lost quest, marked failed.
            Assert.EndsWith("THE FATHER: Keep the Calming Buddy safe until the next region - failed\n", lost.Log);
        }
    }
}
