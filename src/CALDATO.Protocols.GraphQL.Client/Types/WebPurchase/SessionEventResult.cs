/*
 * Holds a session's nonce and session id, nested under a SessionEvent member of the result.
 */
namespace CALDATO.Protocols.GraphQL.Client.Types.WebPurchase
{
    public class SessionEventResult
    {
        public SessionEvent SessionEvent { get; set; }
    }

    public class SessionEvent
    {
        public string Nonce { get; set; }
        public string SessionId { get; set; }
    }
}
