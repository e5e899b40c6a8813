namespace RealLoadPicDemo
{
    /// <summary>
    /// A row of the performance list: the event queue's length at a time.
    /// </summary>
    public class PerformanceInfo
    {
        public string Time { get; set; }

        public string Count { get; set; }
    }
}
