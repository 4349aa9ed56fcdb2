// Stand-in for the Dib engine's deinterlace filter codebook (the player's deinterlace query value); the stand-in engine renders no video.
namespace Obratia.Dib.CodeBookProperty
{
    public static class DeinterlaceConverter
    {
        public enum DeinterlaceModes
        {
            Off,
            Blend,
            Bob,
        }
    }
}
