/*
 * Reads and writes the flyMode flag of the AdvancedCamera singleton.
 */
using application;
using aux;
using ui;
using collaboration;
using amazon.lib;

namespace Features
{
  class FlyMode
  {
    private AdvancedCamera Camera
    {
      get
      {
        return Singleton<AdvancedCamera>.Instance;
      }
    }

    public bool Enabled
    {
      get
      {
        // With no camera the mode reads as enabled, while writes are ignored.
        return (Camera == null) ? true : Camera.flyMode;
      }

      set
      {
        if (Camera == null)
          return;

        if (Camera.flyMode == value)
          return;

        Camera.flyMode = value;
      }
    }
  }
}
