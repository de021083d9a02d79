using System;
using UnityEngine;

/// <summary>
/// Object of library.
/// </summary>
public class LibraryObjectData
{
    // Name of object.
    public string Name;
    // Take preview for track.
    public Texture2D Preview = null;
    // Take 3D-model object by id.
    public System.Guid ObjectID;
    // Is object textured?
    public bool Textured;
}

/// <summary>
/// Texture of library.
/// </summary>
public class LibraryTextureData
{
    // Name of texture.
    public string Name;
    // Is this a texture of video?
    public bool thisIsVideoTexture;
    // Take preview for track.
    public Texture2D Preview = null;
    // Take texture by id.
    public System.Guid TextureID;
}
