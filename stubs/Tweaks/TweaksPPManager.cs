// Stand-in for the optional tweaks mod (Tweaks++), used to run the mod outside the game: it only
// holds the KF/KE label scale setting the mod reads.
namespace TweaksPP
{
    public static class TweaksPPManager
    {
        public static float KfKeLabelScale = 1f;
    }
}
