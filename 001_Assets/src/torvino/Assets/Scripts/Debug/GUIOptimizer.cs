/*
 * In debug builds, right Ctrl+J opens a test confirmation and right Ctrl+M a test warning, but
 * only when no input field has focus. Every frame it also measures the managed heap in whole
 * megabytes. When that figure differs from the last recorded one and the camera's pose matches the
 * previous check, it forces a garbage collection and records the new figure.
 */
using vim;
using aux;
using System;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

class GUIOptimizer : MonoBehaviour
{
  /// <summary>
  /// Heap size in MB recorded after the last forced collection; starts at 0.
  /// </summary>
  private int prevHeapUsed;

  private Vector3 cameraLastPosition = new Vector3();
  private Quaternion cameraLastRotation = new Quaternion();

  private Transform cameraTransform = null;
  
  private void Update()
  {
    if (Debug.isDebugBuild && !UnityHelpers.AreAnyInputFieldFocused && Input.GetKey(KeyCode.RightControl) && Input.GetKeyDown(KeyCode.J))
    {
      Func<bool, bool> action = delegate(bool approved) 
      { 
        Debug.Log( "User pressed: " + approved );
        // Logs the user's choice and returns its negation to Trace.Confirmation.
        return !approved;
      };

      Trace.Confirmation(
        "Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! \n " + 
        "Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! " + 
        "Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! " + 
        "Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!!", UserText.OK, UserText.Cancel, action );
    }

    if (Debug.isDebugBuild && !UnityHelpers.AreAnyInputFieldFocused && Input.GetKey(KeyCode.RightControl) && Input.GetKeyDown(KeyCode.M))
    {
      Trace.Warning("Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! \n " + 
        "Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! " + 
        "Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! " + 
        "Test!!! Test!!! Test!!! Test!!! Test!!! Test!!! Test!!!" );
    }
    
    // Integer division truncates, e.g. 5,767,168 bytes gives 5632 KB and then 5 MB.
    var heapUsed = (Int32)(GC.GetTotalMemory(false) / 1024 / 1024);
    if (prevHeapUsed != heapUsed && Camera.current != null)
    {
      // The first qualifying frame only caches the camera transform. Later frames compare its pose
      // with the stored one.
      if (cameraTransform != null)
      {
        // Collection needs an exactly unchanged position and rotation. A moving camera only
        // updates the stored pose, and because prevHeapUsed is left unchanged the check repeats on
        // the next frame.
        if (cameraLastPosition.Equals(cameraTransform.position) && cameraLastRotation.Equals(cameraTransform.rotation))
        {
          GC.Collect();
          heapUsed = (Int32)(GC.GetTotalMemory(false) / 1024 / 1024);
          prevHeapUsed = heapUsed;
        }
        else
        {
          cameraLastPosition = cameraTransform.position;
          cameraLastRotation = cameraTransform.rotation;
        }
      }
      else
        cameraTransform = Camera.current.transform;
    }
  }
}
