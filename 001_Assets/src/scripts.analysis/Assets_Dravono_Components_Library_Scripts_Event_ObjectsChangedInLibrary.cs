using UnityEngine;

/// <summary>
/// Hold information about change the library.
/// </summary>
public class ObjectsChangedInLibrary : EventBase<ObjectsChangedInLibrary>
{
    // ObjectsChangedInLibrary without arguments.
}
