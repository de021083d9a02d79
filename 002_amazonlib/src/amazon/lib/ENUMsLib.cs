/*
 * Declares the shared enumerations and the revision record used by the sync, merge and
 * project-access code. Several enums carry second names that map onto the same numeric values, so
 * callers can use either spelling and the two compare equal.
 */
namespace amazon.lib
{
    /// <summary>
    /// Each Sync_ alias below shares its value with an earlier member, so a switch can list only
    /// one of the two names for a stage. ToString on such a value may print either name.
    /// </summary>
    public enum SyncOperation // for Merge tool
    {
        Checkout = 0,
        PrepareUpdate = 1,
        Update = 2,
        PrepareCommit = 3,
        Commit = 4,
        UpdateItems = 5,
        PutViewpoints = 6,
        UpdateDB = 7,
        Download = 8,
        Force = 9,
        // the names later callers (001) use for the same stages
        Sync_CheckOUT = Checkout,
        Sync_DownloadContent = Update,
        Sync_DownloadItems = UpdateItems,
        Sync_UploadContent = PrepareCommit,
        Sync_UploadBinary = Commit,
        Sync_UploadVisKit = PrepareUpdate,
    }

    public struct RevisionDesc
    {
        public int vimedRevision;
        public int viewerRevision;
        public int skyRevision;
        public int watermarkRevision;
        public int settingsRevision;
        public string projectVersion;
        public string description;
        public string camPos;
        public long vimedCRC;
        public long skyCRC;
        public long watermarkCRC;
        public long settingsCRC;
        public long size;
        public string userComment;
    }

    public enum UpdateMode
    {
        Default = 0,
        Checkout = 1,
        Revert = 2,
        Replace = 3,
        ReplaceLocalCopy = 4,
        RevertToRevision = 5,
        ResolveMine = 6,
        ResolveTheirs = 7
    }

    /// <summary>
    /// Values run VIEW_ONLY 0, COLLABORATE 1, EDIT 3, OWNER 4 and LOCAL 5, so a test such as access
    /// &gt;= EDIT also accepts OWNER and LOCAL. NONE and the invite and public states are negative
    /// and fail any such test. Every alias shares one of these values.
    /// </summary>
    public enum ProjectAccess
    {
        NONE			= -1,
        ANONIMOUS 		= VIEW_ONLY,
        VIEW_ONLY        = 0,
        COLLABORATE      = 1,
        EDIT             = 3,
        ADMIN            = EDIT,
        OWNER            = 4,
        // the names later callers (001) use
        None = NONE,
        Unknown = NONE,
        View = VIEW_ONLY,
        VIEWER = VIEW_ONLY,
        PUBLIC_ACCESS = -4,
        COLLABORATOR = COLLABORATE,
        Edit = EDIT,
        Editor = EDIT,
        Admin = ADMIN,
        Owner = OWNER,
        Full = OWNER,
        delete = OWNER,
        INVITED = -2,
        WAITING_INVITE = -3,
        LOCAL = 5
    }
}
