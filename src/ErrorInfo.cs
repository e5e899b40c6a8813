/*
 * Holds one error row as settable string properties, so every value, including time, channel and
 * code, is stored already formatted as text, with no checks.
 */
namespace RealLoadPicDemo
{
    /// <summary>
    /// A row of the error list.
    /// </summary>
    public class ErrorInfo
    {
        public string ID { get; set; }

        public string Time { get; set; }

        public string IP { get; set; }

        public string ChannelNumber { get; set; }

        public string ErrorType { get; set; }

        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }
}
