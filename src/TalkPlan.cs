/*
 * Plain data holder for lines, gift items and a trinket reward; RewardLine starts at -1.
 */
using System.Collections.Generic;

namespace TheFather
{
    public class TalkPlan
    {
        public Trinket Reward;
        public int RewardLine = -1;

        public List<Item_Object> Gifts = new List<Item_Object>();

        public List<string> Lines = new List<string>();
        public int GiftLine;
        public bool GiftIsBuddy;
    }
}
