/*
 * Holds one room participant's state as seen by this client: a custom-property cache keyed by
 * integer ids, typed fields copied out of it, and flag bits that drive camera-share roles. The
 * constructor seeds default cache entries and then runs CacheProperties on any properties that
 * arrived with the player, so creation and later updates share one merge path. SetCustomProperties
 * writes the cache and forwards the values to the server through the client. CacheProperties
 * merges incoming values and, when the local player follows this player's camera, pushes camera
 * and view settings to the client's update callbacks. Errors in either path are logged and not
 * rethrown.
 */
using System.Collections.Generic;
using System;
using Notifier.protocol;

namespace amazon.lib.Notifier
{
    /// <summary>
    /// In RoomPlayer we have the information about a client/user that their client has provided to us just in time.
    /// But each client can concern itself with multiple RoomPlayers that were sent to them first. A RoomPlayer only leaves the 'cache' when the client corresponding 
    /// to the RoomPlayer informs the client explicitly to remove that RoomPlayer, or the client itself disconnect from the server
    /// </summary>
    public class EvvirelPlayer
    {
        /// <summary>
        /// Used for sending properties, logging and the update callbacks; both catch blocks check
        /// it for null before logging through it.
        /// </summary>
        protected internal NetworkBaseClient Client { get; set; }

        /// <summary>
        /// Backing field for ID, kept mutable so changeLocalID can alter it while IsLocal stays
        /// readonly.
        /// </summary>
        private int actorID;
        public readonly bool IsLocal;
        public int ID { get { return this.actorID; } }

        /// <summary>Player's custom properties dictionary. Get via CustomProperties.</summary>
        public Dictionary<int, Obj> CustomProperties { get; private set; }

        public bool CameraShare_slaveJoinRequest = false;

        public string NickName { get; protected internal set; }
        /// <summary>
        /// Bit flags read by the Is... properties below and set from key 2 in CacheProperties; with
        /// the seeded value 0 every one of those properties is false.
        /// </summary>
        public ActorFlag Flags { get; set; }
        public int MasterCameraActorID { get; protected internal set; }
        public string FirstName { get; protected internal set; }
        public string LastName { get; protected internal set; }
        public string AvatarUrl { get; protected internal set; }
        public string EMail { get; protected internal set; }
        public bool IsEditor { get { return (Flags & ActorFlag.Editor) != 0; } }
        public bool IsDublicate { get { return (Flags & ActorFlag.Dublicate) != 0; } }
        public bool IsIgnore { get { return (Flags & ActorFlag.Ignore) != 0; } }
        public bool IsMaster { get { return (Flags & ActorFlag.Master) != 0; } }
        public bool IsDisableCameraShare { get { return (Flags & ActorFlag.DisableCameraShare) != 0; } }

        /// <summary>
        /// A nonzero MasterCameraActorID (key 3) marks this player as following another actor's
        /// camera; the seeded 0 means not a slave.
        /// </summary>
        public bool IsSlave { get { return MasterCameraActorID != 0; } }

        /// <summary>
        /// send to the server a setCustomProperties for this RoomPlayer
        /// </summary>
        /// <param name="properties">new property value to send</param>
        public void SetCustomProperties(Dictionary<int, Obj> properties)
        { 
            // The cache is written key by key before the send, so if OpProps throws, or Client is
            // null and the call fails, the cache already holds the new values while the server may
            // not have them.
            try
            {
                // Existing keys are overwritten and new ones added; typed fields such as NickName
                // are not refreshed here, only in CacheProperties.
                foreach ( int id in properties.Keys )
                    CustomProperties[ id ] = properties[ id ];
                Client.OpProps(properties);
            }
            catch ( Exception e )
            {
                // Client may be null at this point, so logging falls back to Log.Write instead of
                // the client's debug channel.
                if ( Client != null )
                { 
                    Client.DebugMsg(WebSocketSharp.LogLevel.Error, string.Format( "{0}", e.ToString() ));
                }
                else
                { 
                    Log.Write( "EvvirelPlayer.Client == null: {0}", e.ToString() );
                }
            }
        }

        /// <summary>
        /// use this method to store (in a local cache) any properties we might receive so we can supply the latest values, 
        /// instead of just indicating IsChanged as a means of providing access to the latest values
        /// </summary>
        /// <param name="properties"></param>
        protected internal void CacheProperties(Dictionary<int, Obj> properties)
        {
            // The shorter constructor passes null, so only the seeded defaults remain.
            if ( properties == null )
        	    return;
            
            // All steps run in order inside one try, so an exception part way through leaves
            // earlier assignments in place and skips everything after it, including the camera
            // callbacks.
            try
            { 
                // merge all incoming key-values (in playerProperties) into our CustomProperties cache
                foreach (int id in properties.Keys)
                    CustomProperties[ id ] = properties[ id ];

                // Keys 1, 2, 3, 12, 13, 20 and 21 map to NickName, Flags, MasterCameraActorID,
                // FirstName, LastName, AvatarUrl and EMail, the same keys the constructor seeds.
                if ( properties.ContainsKey( 1 ) )
                    this.NickName = properties[1].asString;

                // The integer is cast straight to ActorFlag, so any bit pattern is accepted.
                if ( properties.ContainsKey( 2 ) )
                    this.Flags = (ActorFlag)properties[2].asInt.val;

                if ( properties.ContainsKey( 3 ) )
                    this.MasterCameraActorID = properties[3].asInt.val;

                if ( properties.ContainsKey( 12 ) )
                    this.FirstName = properties[12].asString;

                if ( properties.ContainsKey( 13 ) )
                    this.LastName = properties[13].asString;

                if ( properties.ContainsKey( 20 ) )
                    this.AvatarUrl = properties[20].asString;

                if ( properties.ContainsKey( 21 ) )
                    this.EMail = properties[21].asString;

                // We only process the playerProperties whenever we are a master
                if ( this.IsMaster && this.Client.LocalEvvirelPlayer.MasterCameraActorID == this.ID )
                {
                    // notify anyone in the same room as us about the changes
                    // here we inform the room of the changes, so that none other than the Master has to call the camera manipulation functions 
                    if ( properties.ContainsKey( 11 ) )
                    {
                        // The callbacks run only when this player has the Master flag and the
                        // local player's MasterCameraActorID equals this ID. Flags were already
                        // updated above, so a message that sets Master together with key 11
                        // triggers them. For example, a local MasterCameraActorID of 7 matches
                        // this player at ID 7 but not at ID 8.
                        byte[] data = properties[11].asBytes;

                        Client.OnUpdateSemanticsTable( data );
                    }
                    // Each key is checked independently in this fixed order, so one message can
                    // fire several callbacks.
                    if ( properties.ContainsKey( 14 ) )
                    {
                        float fov = properties[14].asFloat.val;

                        Client.OnUpdateFOV( fov );
                    }
                    if ( properties.ContainsKey( 15 ) )
                    {
                        float visDist = properties[15].asFloat.val;

                        Client.OnUpdateVisibilityDistance( visDist );
                    }
                    if ( properties.ContainsKey( 16 ) )
                    {
                        float camHeight = properties[16].asFloat.val;

                        Client.OnUpdateCameraHeight( camHeight );
                    }
                    if ( properties.ContainsKey( 17 ) )
                    { 
                        // Key 17 carries a single integer id and key 24 a byte array, and each
                        // goes to its own callback.
                        int backlightRID = properties[17].asInt.val;

                        Client.OnUpdateBacklightObject( backlightRID );
                    }
                    if ( properties.ContainsKey( 24 ) )
                    { 
                        byte[] data = properties[24].asBytes;

                        Client.OnUpdateBacklightObjects( data );
                    }
                    if ( properties.ContainsKey( 18 ) )
                    { 
                        int showObjectID = properties[18].asInt.val;

                        Client.OnUpdateShowObjectInfo( showObjectID );
                    }
                    if ( properties.ContainsKey( 19 ) )
                    { 
                        byte[] data = properties[19].asBytes;

                        Client.OnUpdateClipping( data );
                    }
                    if ( properties.ContainsKey( 22 ) )
                    {
                        byte[] data = properties[22].asBytes;

                        Client.OnUpdateSheetPort( data );
                    }
                    if ( properties.ContainsKey( 23 ) )
                    {
                        byte[] data = properties[23].asBytes;

                        Client.OnUpdateSheetPortPosition( data );
                    }
                    if ( properties.ContainsKey( 25 ) )
                    {
                        bool isolate = properties[25].asBool.val;

                        Client.OnUpdateIsolate( isolate );
                    }
                }
            }
            catch ( Exception e )
            {
                if ( Client != null )
                { 
                    Client.DebugMsg( WebSocketSharp.LogLevel.Error, string.Format( "{0}", e.ToString() ) );
                }
                else
                { 
                    Log.Write( "EvvirelPlayer.Client == null: {0}", e.ToString() );
                }
            }
        }

        /// <summary>
        /// Only a local player's ID changes; calls on remote players are ignored. The room's
        /// Players map keys each player by the ID it had when StorePlayer ran, so an entry stored
        /// earlier stays under its old key.
        /// </summary>
        protected internal void changeLocalID( int newID )
        { 
            if ( this.IsLocal )
                this.actorID = newID;
        }

        /// <summary>
        /// creates a EvvirelPlayer object and initalizes its custom properties cache accordingly
        /// </summary>
        protected internal EvvirelPlayer( NetworkBaseClient client, int actorID, bool isLocal ) : this( client, actorID, isLocal, null )
        { 
        }
        /// <summary>
        /// CustomProperties must exist before CacheProperties merges into it. The defaults are
        /// seeded first so incoming values overwrite them through the indexer; seeding afterwards
        /// would make Add throw on a duplicate key.
        /// </summary>
        protected internal EvvirelPlayer( NetworkBaseClient client, int actorID, bool isLocal, Dictionary<int, Obj> playerProperties )
        {
            this.Client     = client;
            this.actorID    = actorID;
            this.IsLocal    = isLocal;

            this.CustomProperties = new Dictionary< int, Obj >();

            // initialize the RoomPlayer to values appropriate for a local player
            NickName    = "";
            FirstName   = "";
            LastName    = "";
            // The seeded entries mirror the typed fields: empty names, zero flags and master id,
            // and null avatar and email strings.
            this.CustomProperties.Add( 1,   new Obj( NickName ) );
            this.CustomProperties.Add( 2,   new Obj( 0 ) );
            this.CustomProperties.Add( 3,   new Obj( 0 ) ); 
            this.CustomProperties.Add( 12,  new Obj( FirstName ) );
            this.CustomProperties.Add( 13,  new Obj( LastName ) );
            // The cast selects the string overload of the Obj constructor for a null value.
            this.CustomProperties.Add( 20,  new Obj( (string)null ) );
            this.CustomProperties.Add( 21,  new Obj( (string)null ) );

            // update the RoomPlayer with incoming player properties
            CacheProperties( playerProperties );
        }
    }
}
