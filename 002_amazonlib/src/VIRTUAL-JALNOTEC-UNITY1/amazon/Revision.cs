/*
 * Holds the revision string as one public, mutable static field.
 */
using vib;
using Amazon.S3.Model;
using vib.scene;
using amazon.lib;
using System.Collections.Concurrent;
using Amazon.S3;
using Amazon.Runtime;

internal static class Revision {
    public static string revisionN = "4.1.36135";
}
