/*
 * Tracks the players of one room by actor ID and groups them into NetworkUser entries keyed by
 * nickname. StorePlayer and RemovePlayer keep both maps in step. Players is always updated. Users
 * is changed only while the client is joining or joined, or, for removal, was previously joined.
 * The client's joined and left callbacks fire when a nickname gains its first player or loses its
 * last one.
 */
using System.Collections.Generic;

namespace amazon.lib.Notifier
{
    public class EvvirelRoom
    {
        private NetworkBaseClient Client { get; set; }

        /// <summary>The name of a room this client is connected to (a.k.a. room id), null if not yet connected to a room.</summary>
        public string Name { get; private set; }

        /// <summary>
        /// Keyed by actor ID, with one entry per actor; a repeated StorePlayer for the same ID
        /// replaces the earlier entry.
        /// </summary>
        private Dictionary<int, EvvirelPlayer> players = new Dictionary<int, EvvirelPlayer>();
        public Dictionary<int, EvvirelPlayer> Players
        {
            get { return players; }
            private set { this.players = value; }
        }

        // This dictionary is only keyed using users that are not local, and store a list (of one or more) EvvirelPlayers, representing this non-local user
        private Dictionary<string, NetworkUser> users = new Dictionary<string, NetworkUser>();
        public Dictionary<string, NetworkUser> Users
        {
            get { return users; }
            private set { this.users = value; }
        }

        public int UserCount
        {
            get
            {
                if ( this.Users == null )
                    return 0;

                return this.Users.Count;
            }
        }

        /// <summary>Returns a NetworkUser instance by id (null if not found).</summary>
        public NetworkUser GetUser(string userId)
        {
            // Lookup by nickname; Dictionary.TryGetValue throws on a null key, so the name must
            // not be null.
            NetworkUser user = null;
            this.Users.TryGetValue( userId, out user );
            return user;
        }

        /// <summary>Returns a player from Room by its actorID (null if not found).</summary>
        public EvvirelPlayer GetPlayer(int id)
        {
            EvvirelPlayer player = null;
            this.Players.TryGetValue(id, out player);
            return player;
        }

        public void StorePlayer( EvvirelPlayer evvirelPlayer )
        { 
            // Players is updated in every client state; the state checks below affect only Users.
            this.Players[ evvirelPlayer.ID ] = evvirelPlayer;

            if ( this.Client != null )
            { 
                // if not, we want to cache the EvvirelPlayer with the rest of the ones that have been received from the server, and so we are done
                if ( this.Client.State == ClientState.Joined || this.Client.State == ClientState.Joining )
                { 
                    // a local user will have been added to Users member if possible, so we just need to rely on that one being there,
                    // otherwise we have to create a new NetworkUser and add to the Users collection
                    NetworkUser user = this.GetUser( evvirelPlayer.NickName );
                    // Only the first player seen for a nickname creates the user and triggers
                    // OnNetworkUser_Joined. For example, actors 5 and 7 both named "a" produce one
                    // user holding two players and one joined callback.
                    bool isUserNew = false;

                    if ( user == null )
                    { 
                        isUserNew = true;

                        // it is a local user that joined, we connect the local user to the local evvirelPlayer
                        if ( evvirelPlayer.IsLocal )
                        { 
                            user = this.Client.LocalUser;
                        }
                        else
                        {
                            user = Client.CreateUser( evvirelPlayer.NickName, evvirelPlayer.FirstName, evvirelPlayer.LastName, evvirelPlayer.AvatarUrl, evvirelPlayer.EMail );
                        }

                        this.Users.Add( evvirelPlayer.NickName, user );

                        // before we copy the IsLocal flag of evvirelPlayer, we must see if we are dealing with a local or non-local user, so that we can clear the EvvirelPlayer collection 
                        //     appropriately
                        user.IsLocal = evvirelPlayer.IsLocal;
                        if ( evvirelPlayer.IsLocal )
                        { 
                            // The local user object is taken from the client rather than created,
                            // so any players it already held are cleared when it is first
                            // registered here.
                            user.evvirelPlayers.Clear();
                        }
                    }
                    // Dictionary.Add throws if this user already holds a player with the same
                    // actor ID; the joined callback runs only after the player is attached.
                    user.evvirelPlayers.Add( evvirelPlayer.ID, evvirelPlayer );
                    if ( isUserNew )
                    {
                        this.Client.OnNetworkUser_Joined( user );
                    }
                }
            }
        }

        protected internal void RemovePlayer( EvvirelPlayer evvirelPlayer )
        { 
            this.Players.Remove( evvirelPlayer.ID );

            if ( this.Client != null )
            {
                //  if not , we just want to remove the evvirelPlayer from our cache and finish here
                if ( this.Client.State == ClientState.Joined || this.Client.State == ClientState.Joining || this.Client.PrevState == ClientState.Joined )
                { 
                    // A previous Joined state is also accepted, so users are still cleaned up and
                    // left callbacks still fire while the client leaves.
                    NetworkUser user = this.GetUser( evvirelPlayer.NickName);

                    if ( user != null )
                    { 
                        user.evvirelPlayers.Remove( evvirelPlayer.ID );

                        // The user leaves Users and OnNetworkUser_Leaved fires only when its last
                        // player is gone. With actors 5 and 7 under one nickname, removing 5 keeps
                        // the user and removing 7 removes it.
                        if ( user.evvirelPlayers.Count == 0 )
                        {
                            this.Users.Remove( evvirelPlayer.NickName );

                            this.Client.OnNetworkUser_Leaved( user );
                        }
                    }
                }
            }
        }

        protected internal EvvirelRoom(NetworkBaseClient Client, string roomName)
        {
            this.Client = Client;
            this.Name = roomName;
        }
    }
}
