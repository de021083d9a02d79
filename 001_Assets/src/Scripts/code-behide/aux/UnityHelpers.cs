/*
 * Static Unity helpers. They find and cache the main camera, its parent head, the
 * MouseLookAdvanced rigs and the Sun light. They compute sizes of the render texture or the
 * screen, read and write the camera pose through vim.CameraTransform, and raycast through
 * SceneBuilder2 or Physics while stepping past objects named InteractiveCamera. They also pack
 * colors, build hierarchy paths and copy directory trees. Each cache is a static field filled on
 * the first successful lookup. A failed lookup returns null and is retried on the next call.
 */
using ExitGames.Client.Photon;

using iGUI;

using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;

using ui.common;

using UnityEngine;

using ui.text;
using Debug = UnityEngine.Debug;
using Screen = UnityEngine.Screen;

using ui.common.progressBar;
namespace aux
{
    public static partial class UnityHelpers
    {
        /// <summary>
        /// This name is used both to find the light object and to create it.
        /// </summary>
        const string sunName = "Sun";

        /// <summary>
        /// Once filled, this array is reused as is and is never rebuilt here.
        /// </summary>
        private static MouseLookAdvanced[] _mouseLookAdvancedArray = null;
        private static Light _sun = null;
        public static event Action<UnityEngine.Vector3 /*position*/, UnityEngine.Vector3 /*forward*/, UnityEngine.Vector3 /*up*/> OnCameraWasInitialized;

        /// <summary>
        /// Scales the mouse position by the render texture width over the screen width, applying
        /// that one ratio to every axis. Example: a 1920 wide texture on a 960 wide screen gives kf
        /// 2, so the mouse at (100,50) becomes (200,100).
        /// </summary>
        public static Vector3 Camera3dMousePosition
        {
            get
            {
                RenderTexture texture = Camera3d != null ? Camera3d.targetTexture : null;
                if (texture == null)
                {
                    return Input.mousePosition;
                }
                else
                {
                    float kf = (float)texture.width / (float)Screen.width;
                    return Input.mousePosition * kf;
                }
            }
        }
        private static Camera _camera3d = null;

        /// <summary>
        /// Returns the first Camera whose object is named MainCamera or MainCamera (eye). A camera
        /// that Unity has destroyed compares equal to null, which triggers a new search.
        /// </summary>
        public static Camera Camera3d
        {
            get
            {
                if (_camera3d != null)
                {
                    return _camera3d;
                }

                Type type = typeof(Camera);
                var arr = UnityEngine.Object.FindObjectsOfType(type);
                foreach (Camera camer in arr)
                {
                    if (camer.gameObject.name == "MainCamera" || camer.gameObject.name == "MainCamera (eye)")
                    {
                        _camera3d = camer;
                        return _camera3d;
                    }
                }
                return null;
            }
        }

        private static Transform _CameraHead = null;
        /// <summary>
        /// Holds the camera's parent transform. If the camera has no parent, the result is null and
        /// it is looked up again on every call.
        /// </summary>
        public static Transform CameraHead
        {
            get
            {
                if (_CameraHead != null)
                {
                    return _CameraHead;
                }

                if (Camera3d != null)
                {
                    _CameraHead = Camera3d.transform.parent;
                    return _CameraHead;
                }

                return null;
            }
        }

        /// <summary>
        /// Uses the render texture size when the camera draws into one, and the raw screen size
        /// otherwise.
        /// </summary>
        public static int Width3d
        {
            get
            {
                return (Camera3d != null && Camera3d.targetTexture != null) ? Camera3d.targetTexture.width : ScreenWidthImpl;
            }
        }

        public static int Height3d
        {
            get
            {
                return (Camera3d != null && Camera3d.targetTexture != null) ? Camera3d.targetTexture.height : ScreenHeightImpl;
            }
        }

        /// <summary>
        /// Unlike Width3d, the texture width is used only when Screen.dpi is above 96. On lower DPI
        /// this is always the raw screen width.
        /// </summary>
        public static int ScreenWidth
        {
            get
            {
                return Screen.dpi > 96 && Camera3d != null && Camera3d.targetTexture != null ? Camera3d.targetTexture.width : ScreenWidthImpl;
            }
        }

        public static int ScreenHeight
        {
            get
            {
                return Screen.dpi > 96 && Camera3d != null && Camera3d.targetTexture != null ? Camera3d.targetTexture.height : ScreenHeightImpl;
            }
        }

        static int ScreenWidthImpl { get { return Screen.width; } }
        static int ScreenHeightImpl { get { return Screen.height; } }
        
        /// <summary>
        /// Gives the raw screen width divided by ScreenWidth. Example: a 2880 wide screen at 192
        /// dpi with a 1440 wide texture gives 2. Without a texture, or at 96 dpi or less, it gives
        /// 1.
        /// </summary>
        public static float ScreenKffx2 {
            get {
                return (float)ScreenWidthImpl / (float)ScreenWidth;
            }
        }

        /// <summary>
        /// Collects every MouseLookAdvanced in the scene into a typed array. When none exist, it
        /// logs a warning and returns null without caching.
        /// </summary>
        public static MouseLookAdvanced[] MouseLookAdvancedArray
        {
            get
            {
                if (_mouseLookAdvancedArray != null)
                {
                    return _mouseLookAdvancedArray;
                }

                Type type = typeof(MouseLookAdvanced);

                var objs = UnityEngine.Object.FindObjectsOfType(type);
                if (objs == null || objs.Length == 0)
                {
                    DebugConsole.LogWarning(string.Format("Can't find camera as type {0}!", type));
                    return null;
                }

                _mouseLookAdvancedArray = new MouseLookAdvanced[objs.Length];
                // l starts at -1 so that the pre-increment writes slot 0 first. A failed cast
                // still takes a slot as null, which SetCameraRotation skips.
                int l = -1;
                foreach (var obj in objs)
                {
                    var mouse = obj as MouseLookAdvanced;
                    if (mouse == null)
                    {
                        DebugConsole.LogWarning(string.Format("Can't find camera as type {0}!", typeof(MouseLookAdvanced)));
                    }
                    _mouseLookAdvancedArray[++l] = mouse;
                }

                return _mouseLookAdvancedArray;
            }
        }

        /// <summary>
        /// Copies the live camera position, axes and field of view into data. It does nothing when
        /// data or the camera is null.
        /// </summary>
        public static void UpdateCameraTransform(vim.CameraTransform data)
        {
            if (data == null)
            {
                return;
            }

            Camera camera = Camera3d;
            if (camera == null)
            {
                return;
            }

            var cameraTransform = camera.transform;

            data.position = cameraTransform.position.ToVimVector3();
            data.forward = cameraTransform.forward.ToVimVector3();
            data.up = cameraTransform.up.ToVimVector3();
            data.fov = camera.fieldOfView;
        }

        public static void SetCameraTransformation(vim.CameraTransform data)
        {
            if (data == null)
            {
                return;
            }

            var position = data.position.toUnity2();
            var forward = data.forward.toUnity2();
            var up = data.up.toUnity2();

            SetCameraTransformation(position, forward, up);
        }

        public static void FierOnCameraWasInitialized(Vector3 position, Vector3 forward, Vector3 up)
        {
            if (OnCameraWasInitialized != null)
            {
                OnCameraWasInitialized(position, forward, up);
            }
        }

        /// <summary>
        /// The rotation is set first because SetCameraRotation returns the pitch object's local
        /// offset. The controller root is then placed so that this offset, rotated by the root's
        /// local rotation and scaled by its local scale, lands on position. Example: offset
        /// (0,1.6,0) with identity rotation, scale 1 and position (0,1.6,5) puts the root at
        /// (0,0,5).
        /// </summary>
        public static void SetCameraTransformation(Vector3 position, Vector3 forward, Vector3 up)
        {
            var localPosition = SetCameraRotation(forward, up);

            var camera = Singleton<CameraCursorController>.Instance;

            if (camera == null)
            {
                return;
            }
            camera.gameObject.transform.position = position - Vector3.Scale(camera.transform.localRotation * localPosition, camera.gameObject.transform.localScale);
        }

        /// <summary>
        /// Yaw rigs (MouseX) turn toward forward around their own up axis. Pitch rigs (MouseY) are
        /// skipped while VR is active. The method returns the last pitch rig's local position, or
        /// zero when none was set.
        /// </summary>
        public static UnityEngine.Vector3 SetCameraRotation(UnityEngine.Vector3 forward, UnityEngine.Vector3 up)
        {
            UnityEngine.Vector3 localPosition = Vector3.zero;

            forward.Normalize();
            up.Normalize();

            MouseLookAdvanced[] list = MouseLookAdvancedArray;
            if (list == null)
            {
                return Vector3.zero;
            }

            foreach (MouseLookAdvanced mouseLookAdvanced in list)
            {
                var ml = mouseLookAdvanced;
                if (ml == null)
                {
                    continue;
                }

                if (ml.axes == MouseLookAdvanced.RotationAxes.MouseX)
                {
                    // Right is made perpendicular to both the rig's up and the target forward.
                    // Forward is then rebuilt from right and up, so the yaw object stays upright.
                    ml.gameObject.transform.right = Vector3.Cross(ml.gameObject.transform.up, forward);
                    ml.gameObject.transform.forward = Vector3.Cross(ml.gameObject.transform.right, ml.gameObject.transform.up);
                }
                else if (ml.axes == MouseLookAdvanced.RotationAxes.MouseY && !VRManager.VRActive)
                {
                    localPosition = ml.gameObject.transform.localPosition;

                    Vector3 localRot = ml.gameObject.transform.localEulerAngles;

                    var cosUp = Vector3.Dot(up, Vector3.up);
                    var cosFoward = Vector3.Dot(forward, Vector3.up);

                    // The pitch is the angle between up and world up, made negative when forward
                    // points upward. Example: up·Vector3.up = 0.866 gives 30°. If forward has a
                    // positive y, it becomes -30, which tilts the camera upward.
                    localRot.x = Mathf.Acos(cosUp) * Mathf.Rad2Deg;
                    if (cosFoward > 0)
                    {
                        localRot.x *= -1;
                    }

                    ml.gameObject.transform.localEulerAngles = localRot;
                }

                ml.ApplyTransform();
            }

            return localPosition;
        }

        /// <summary>
        /// Returns one shared instance that the next call overwrites. Right and bottom receive the
        /// xMax and yMax coordinates, not widths, and all values are truncated to int.
        /// </summary>
        static RectOffset _tmpRectOffset = new RectOffset();
        public static RectOffset rect2rectOffset(Rect rect)
        {
            _tmpRectOffset.left = (int)rect.xMin;
            _tmpRectOffset.right = (int)rect.xMax;
            _tmpRectOffset.top = (int)rect.yMin;
            _tmpRectOffset.bottom = (int)rect.yMax;
            return _tmpRectOffset;
        }

        public static bool Raycast(Ray ray, out Vector3 hitPoint, float distance, int layerMask)
        {
            Vector3 normal;
            bool isBackface;
            return Raycast(ray, out hitPoint, out normal, out isBackface, distance, layerMask);
        }

        /// <summary>
        /// SceneBuilder2 is preferred whenever it exists. Otherwise Physics is used with one retry
        /// past an InteractiveCamera hit, starting 0.1 beyond it with the remaining distance.
        /// Example: distance 100 and a camera hit at 3 restart the ray at 3.1 with 96.9 left. A
        /// second camera hit counts as a miss. On this path backface stays false.
        /// </summary>
        public static bool Raycast(Ray ray, out Vector3 hitPoint, out Vector3 normal, out bool backface, float distance, int layerMask)
        {
            hitPoint = Vector3.zero;
            normal = Vector3.zero;
            backface = false;
            bool hit = false;
            if (SceneBuilder2.Instance != null)
            {
                SceneBuilder2.RaycastHitObj hitObj;
                hit = SceneBuilder2.Instance.Raycast(ray, out hitObj, distance, layerMask);
                hitPoint = hitObj.point;
                normal = hitObj.normal;
                backface = hitObj.backface;
            }
            else
            {
                RaycastHit hit2;
                hit = Physics.Raycast(ray, out hit2, distance, layerMask);
                if (hit)
                {
                    if ("InteractiveCamera" == hit2.transform.gameObject.name)
                    {
                        float move = hit2.distance + 0.1f;
                        var r = ray;
                        r.origin = ray.GetPoint(move);
                        hit = Physics.Raycast(r, out hit2, distance - move, layerMask);
                        if (hit && "InteractiveCamera" == hit2.transform.gameObject.name)
                        {
                            hit = false;
                        }
                    }
                }
                hitPoint = hit2.point;
                normal = hit2.normal;
            }
            return hit;
        }

        /// <summary>
        /// Here the SceneBuilder2 path fills only point and distance in the returned hit. After a
        /// retry in the Physics path, hit.distance is measured from the shifted origin.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            bool res = false;
            hit = new RaycastHit();
            if (SceneBuilder2.Instance != null)
            {
                SceneBuilder2.RaycastHitObj hitObj;
                res = SceneBuilder2.Instance.Raycast(ray, out hitObj);

                hit.point = hitObj.point;
                hit.distance = hitObj.distance;
            }
            else
            {
                res = Physics.Raycast(ray, out hit);

                if (res)
                {
                    if ("InteractiveCamera" == hit.transform.gameObject.name)
                    {
                        float move = hit.distance + 0.1f;
                        var r = ray;
                        r.origin = ray.GetPoint(move);
                        r.direction = ray.direction;
                        res = Physics.Raycast(r, out hit);
                        if (res && "InteractiveCamera" == hit.transform.gameObject.name)
                        {
                            res = false;
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns false only when Application.OpenURL throws.
        /// </summary>
        public static bool OpenURL(string url)
        {
            try
            {
                Application.OpenURL(url);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the object named Sun. If there is none, it creates one with a Light under
        /// Scene.vimRoot. It returns null when neither exists, or when the found object has no
        /// Light, and then it is retried on the next call.
        /// </summary>
        public static Light Sun
        {
            get
            {
                if (_sun != null)
                {
                    return _sun;
                }

                var go = GameObject.Find(sunName);
                if (go == null)
                {
                    if (Scene.vimRoot == null)
                    {
                        return null;
                    }

                    go = new GameObject(sunName, new Type[] { typeof(Light) });
                    go.transform.parent = Scene.vimRoot.transform;
                }

                _sun = go.GetComponent<Light>();
                return _sun;
            }
        }

        public static void Destroy(UnityEngine.Object obj)
        {
            UnityEngine.Object.Destroy(obj);
        }

        /// <summary>
        /// Returns true when the FocusManager has a focused control, or when the EventSystem's
        /// selected object carries an InputField.
        /// </summary>
        public static bool AreAnyInputFieldFocused
        {
            get
            {
                var fc = Singleton<FocusManager>.Instance.FocusedControl;
                if (fc != null)
                {
                    return true;
                }

                var currentInputField = UnityEngine.EventSystems.EventSystem.current == null || UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == null ? null :
                    UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<UnityEngine.UI.InputField>();
                if (currentInputField != null)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// FullName shares this one static buffer, so two calls must not run at the same time.
        /// </summary>
        static readonly StringBuilder fullNameBuffer = new StringBuilder(512);
        public static string FullName(this Component element)
        {
            fullNameBuffer.Length = 0;
            FullNameImpl(element);
            return fullNameBuffer.ToString();
        }

        /// <summary>
        /// Recurses to the root first so that names come out root to leaf joined by '|'. Example:
        /// Root &gt; Panel &gt; Button gives "Root|Panel|Button".
        /// </summary>
        static void FullNameImpl(Component element)
        {
            if (element == null)
            {
                return;
            }

            if (element.transform.parent != null)
            {
                FullNameImpl(element.transform.parent);
                fullNameBuffer.Append('|');
            }

            fullNameBuffer.Append(element.name);
        }

        /// <summary>
        /// Swaps the lowest and third bytes, keeps the middle one and drops the top byte. Example:
        /// 0x11223344 gives 0x443322.
        /// </summary>
        public static int abgr2argb(int c)
        {
            byte a = (byte)(c & Byte.MaxValue);
            byte b = (byte)((c >> 8) & Byte.MaxValue);
            byte d = (byte)((c >> 16) & Byte.MaxValue);
            int abgr = (d) | (b << 8) | (a << 16);
            return abgr;
        }

        /// <summary>
        /// Reads alpha from the top byte and red from the lowest byte. Example: 0x80FF0000 gives
        /// blue at half alpha, while argb2color turns the same value into red.
        /// </summary>
        public static Color32 abgr2color(int color)
        {
            byte aa = (byte)((color >> 24) & Byte.MaxValue);
            byte bb = (byte)((color >> 16) & Byte.MaxValue);
            byte gg = (byte)((color >> 8) & Byte.MaxValue);
            byte rr = (byte)(color & Byte.MaxValue);

            return new Color32(rr, gg, bb, aa);
        }

        public static Color32 argb2color(int color)
        {
            byte aa = (byte)((color >> 24) & Byte.MaxValue);
            byte rr = (byte)((color >> 16) & Byte.MaxValue);
            byte gg = (byte)((color >> 8) & Byte.MaxValue);
            byte bb = (byte)(color & Byte.MaxValue);

            return new Color32(rr, gg, bb, aa);
        }

        /// <summary>
        /// Copies every file, overwriting existing ones, and recurses into subfolders when
        /// copySubDirs is set. It returns a listing: "[dest]" first, then one line "  ./name" for
        /// each file, indented by indentCount spaces. On iPhone a missing source returns a message
        /// instead of throwing.
        /// </summary>
        public static string CopyDirectory(string sourceDirName, string destDirName, bool copySubDirs, int indentCount = 0)
        {
            var dir = new System.IO.DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    return "Source directory does not exist or could not be found: " + sourceDirName;
                }
                else
                {
                    throw new System.IO.DirectoryNotFoundException(
                        "Source directory does not exist or could not be found: "
                        + sourceDirName);
                }
            }

            // If the destination directory doesn't exist, create it.
            if (!System.IO.Directory.Exists(destDirName))
            {
                System.IO.Directory.CreateDirectory(destDirName);
            }

            string indent = new string(' ', indentCount);

            string res = string.Format("{0}[{1}]", indent, destDirName);

            // Get the files in the directory and copy them to the new location.
            System.IO.FileInfo[] files = dir.GetFiles();
            foreach (System.IO.FileInfo file in files)
            {
                string tempPath = System.IO.Path.Combine(destDirName, file.Name);
                file.CopyTo(tempPath, true);
                res += string.Format("\n{0}  ./{1}", indent, file.Name);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                var dirs = dir.GetDirectories();
                foreach (System.IO.DirectoryInfo subdir in dirs)
                {
                    string temppath = System.IO.Path.Combine(destDirName, subdir.Name);
                    // Each nested level indents its listing two more spaces than its parent.
                    res += "\n" + CopyDirectory(subdir.FullName, temppath, copySubDirs, (indentCount + 2));
                }
            }

            return res;
        }
    }
}
