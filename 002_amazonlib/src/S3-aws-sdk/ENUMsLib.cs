namespace amazon.lib
{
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
        RevertToRevision = 5
    }

    public enum ProjectAccess
    {
        NONE			= -1,
        ANONIMOUS 		= VIEW_ONLY,
        VIEW_ONLY        = 0,
        COLLABORATE      = 1,
        EDIT             = 3,
        ADMIN            = EDIT,
        OWNER            = 4
    }
}
