/*
 * Toggles physics collisions between layers 9 and 8: enabling allows them, and disabling makes the
 * physics engine ignore them.
 */
using application;
using aux;
using ui;
using collaboration;
using UnityEngine;

namespace Features
{
  class CollisionsDetector
  {
    bool enabled;

    public CollisionsDetector()
    {
    }

    public bool Enabled
    {
      get
      {
        return this.enabled;
      }
      set
      {
        // Setting the same value skips the physics call.
        if (enabled == value)
          return;

        enabled = value;

        // disable/enable collisions
        Physics.IgnoreLayerCollision(9, 8, !enabled);
      }
    }
  }
}
