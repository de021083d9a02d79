/*
 * Holds the revision number as a static string, defaulting to "0".
 */
using UnityEngine;

// unity can't use properties that can be changed in runtime to build name at build time
internal static class Revision
{
    public static string revisionN = "0";
    
}
