using UnityEngine;

/// <summary>
/// Hold information about change the library.
/// </summary>
public class TexturesChangedInLibrary : EventBase<TexturesChangedInLibrary>
{
    // TexturesChangedInLibrary without arguments.
}
