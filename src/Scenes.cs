/*
 * Holds the game's scene names as static readonly strings, so scene checks share one spelling.
 */
namespace WhiteKnuckleVRMod
{
    //Scene names of the game
    public static class Scenes
    {
        public static readonly string Intro = "Intro";
        public static readonly string MainMenu = "Main-Menu";
        public static readonly string GameMain = "Game-Main";
        public static readonly string Playground = "Playground";
    }
}
