/*
 * Describes one participant in a room, with profile fields and camera-sharing state. EvvirelRoom
 * stores it under a nickname, attaches and detaches EvvirelPlayer entries in evvirelPlayers, and
 * drops the user once that map is empty.
 */
using System.Collections.Generic;
using System;

namespace amazon.lib.Notifier
{
    /// <summary>
    /// A user in a room. Each user can be represented by one or more EvvirelPlayers that were sent to the client.
    /// A user only leaves the room's user cache when none of its EvvirelPlayers remain.
    /// </summary>
    public class NetworkUser
    {
        /// <summary>
        /// Several names are aliases that share a value (Off equals Free, InSession and User equal
        /// Slave, Admin equals Master), so comparisons cannot tell them apart.
        /// </summary>
        public enum CameraShareState : byte { Free = 0, Slave = 1, Master = 2, Ignore = 3,
            OperationWithSelf = 4, Off = Free, InSession = Slave, User = Slave, Admin = Master }; // later names (001)
        public string UserId { get; protected internal set; }
        public bool   IsLocal { get; protected internal set; }
        public string FirstName { get; protected internal set; }
        public string LastName { get; protected internal set; }
        public string AvatarUrl { get; protected internal set; }
        public string EMail { get; protected internal set; }
        public CameraShareState CameraShare_StatePrev { get; protected internal set; }
        public CameraShareState CameraShare_State { get; protected internal set; }

        public NetworkUser CameraShare_Master { get; protected internal set; }
        // a count of all EvvirelPlayers, of this User, on the server that have CustomProperties.CameraShare_Master=true (but the UserId of that
        // master is undecided yet)
        public int CameraShare_JoinRequests { get; protected internal set; }
        // a count of all EvvirelPlayers, of this User, on the server that have CustomProperties.MasterCameraActorID>0 (but the UserId of that
        // slave is undecided yet)
        public int CameraShare_Slaves { get; protected internal set; }

        public bool CameraShare_SwapRequest { get; protected internal set; }
        public int CameraShare_SwapRequests { get; protected internal set; }
        public NetworkUser CameraShare_SwapRequestLocal { get; protected internal set; }

        /// <summary>
        /// Set to the current UTC time when the user is constructed.
        /// </summary>
        public DateTime     CameraShare_SessionStartup { get; protected internal set; }

        /// <summary>
        /// Keyed by actor ID. EvvirelRoom adds and removes entries, and a local user's map is
        /// cleared when it is first stored in a room.
        /// </summary>
        public Dictionary<int, EvvirelPlayer> evvirelPlayers = new Dictionary<int, EvvirelPlayer>();

        /// <summary>
        /// Camera-share state, counters and references start at their defaults (Free, zero, false
        /// and null); only the session startup time is set here.
        /// </summary>
        public NetworkUser( string userId, string firstName, string lastName, string avatarUrl, string eMail)
        {
            UserId      = userId;
            FirstName   = firstName;
            LastName    = lastName;
            AvatarUrl   = avatarUrl;
            EMail       = eMail;
            CameraShare_SessionStartup = DateTime.UtcNow;
        }
    }
}
