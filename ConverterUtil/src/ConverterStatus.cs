namespace ConverterUtil
{
    /// <summary>
    /// Progress of a conversion, handed to a <see cref="StatusChangeHandler"/>.
    /// </summary>
    public class ConverterStatus
    {
        /// <summary>
        /// Creates a status.
        /// </summary>
        /// <param name="item">Items done so far</param>
        /// <param name="count">Items in all</param>
        /// <param name="status">Message</param>
        public ConverterStatus(int item, int count, string status)
        {
            Item = item;
            Count = count;
            Status = status;
        }

        /// <summary>
        /// Items done so far.
        /// </summary>
        public int Item { get; private set; }

        /// <summary>
        /// Items in all.
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// Message.
        /// </summary>
        public string Status { get; private set; }

        /// <summary>
        /// "item of count: message", for the log.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} of {1}: {2}", Item, Count, Status);
        }
    }
}
