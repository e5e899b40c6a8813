namespace RealLoadPicDemo
{
    /// <summary>
    /// A row of the event list.
    /// </summary>
    public class EventMessagInfo
    {
        public string ID { get; set; }

        public string Time { get; set; }

        public string IP { get; set; }

        public string Channel { get; set; }

        public string Type { get; set; }

        public string Message { get; set; }
    }
}
