/*
 * Lists the two device states; UnKnow comes first, so it is the value a new Device's DeviceStatus
 * starts with.
 */
namespace RealLoadPicDemo
{
    public enum Status
    {
        UnKnow,
        OnLine,
    }
}
