/*
 * Plugs a name test into SearchRequest for the camera-share list's user elements.
 */
namespace collaboration
{
    /// <summary>The camera-share users list's search: a user passes when the first or last name holds the text typed (any case).</summary>
    internal class WatchersFilterRequest : SearchRequest<CollaborationUserElement2>
    {
        public WatchersFilterRequest(SimpleFilterViewImpl view, int orderId = 0)
            : base(view, orderId) {}

        public override bool MatchFilter(CollaborationUserElement2 item)
        {
            // With no active search every user passes; with one, a user without a person record
            // never does.
            return !IsActive || item.person != null && Holds(item.person.FirstName, item.person.LastName);
        }
    }
}
