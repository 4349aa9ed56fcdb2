/*
 * Holds one time code as byte-sized hours, minutes and seconds plus a short frame count.
 */
namespace Obratia.Soa.Media {
    public struct TimeCodeTime {
        
        public byte Hours;
        
        public byte Minutes;
        
        public byte Seconds;
        
        public short Frames;
    }
}
