namespace BrireTo.SelmeVex.LDTranslateManager
{
    /// <summary>
    /// Outcome of translating a data file, with a message that tells the details.
    /// </summary>
    public class ServiceReply
    {
        public ServiceReply(ServiceResponse response, string message)
        {
            Response = response;
            Message = message;
        }

        public ServiceResponse Response { get; }

        public string Message { get; }
    }
}
