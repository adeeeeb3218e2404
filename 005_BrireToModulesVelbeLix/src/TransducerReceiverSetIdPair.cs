namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// The transducer of a legacy test slot and the receiver set it was measured with.
    /// </summary>
    public class TransducerReceiverSetIdPair
    {
        public long transducerId { get; set; }
        public long receiverSetId { get; set; }
    }
}
