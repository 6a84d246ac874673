// Stand-in for the game's RoR2.UI.LogBook.Entry: plain values, no game rules.

namespace RoR2.UI.LogBook
{
    public class Entry
    {
        public string nameToken;
        public object extraData;
    }
}
