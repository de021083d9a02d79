/*
 * Minimal gallery item data: an identifier, a title and a creation timestamp.
 */
using System;

namespace ui.screens.gallery
{
    public interface IGalleryData {
        string Id { get; }
        string Title {get;}
        DateTime DateCreated { get; }
    }
}
