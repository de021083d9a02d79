/*
 * Library queries answered through callbacks. The generic request gets a separate subscriber list
 * for every element type T, so a handler registered for one T never sees requests for another.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Get objects by tags from the library.
/// </summary>
public class GetObjectsByTagsFromLibrary<T> : EventBase<GetObjectsByTagsFromLibrary<T>>
{
    // Names of tags for the finding objects in the library.
    public IList<string> Tags;
    // Send a list of objects with the all specified tags to this delegate.
    public Action<IList<T>> del;
}

/// <summary>
/// The callback never runs if no subscriber handles the request.
/// </summary>
public class GetTagsObjectsFromLibrary : EventBase<GetTagsObjectsFromLibrary>
{
    // Send a list of tags to this delegate.
    public Action<string[]> del;
}

public class GetTagsTexturesFromLibrary : EventBase<GetTagsTexturesFromLibrary>
{
    // Send a list of tags to this delegate.
    public Action<string[]> del;
}
