/*
 * Extension helpers that copy a Vector2 with one component replaced, plus a recursive text dump
 * and a structural comparison of VisGroup trees.
 */
using global::system;
using dependencyInjection;
using device;
using iGUI;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace aux
{
    public static class Helper
    {
        public static Vector2 SetX(this Vector2 v, float x)
        {
            return new Vector2(x, v.y);
        }

        public static Vector2 SetY(this Vector2 v, float y)
        {
            return new Vector2(v.x, y);
        }

        public static string ToString2(this VisGroup item, int indent = 0)
        {
            if(item == null)
                return "visibility: empty";

            string result = string.Empty;

            if(item.type == VisGroup.GroupType.Global)
            {
                result = "visibility:\n";
                indent = 2;
            }

            // Each node gets one line, indented by its depth at two spaces per level, and the
            // recursion below passes indent + 2 to the children.
            result = string.Format("{0}{1} ({2}): {3}, number of chilren - {4}\n", new string(' ', indent), item.name, item.type, item.flags, 
                (item.childs!=null ? item.childs.Count : 0));

            if(item.childs == null)
                return result;

            foreach(VisGroup t in item.childs)
            {
                result += ToString2(t, indent + 2);
            }

            return result;
        }

        /// <summary>
        /// Compares two trees by name, type, flags and then, recursively, by their children in
        /// order. Reference equality, which includes both being null, returns true at once.
        /// </summary>
        public static bool Compare(VisGroup x, VisGroup y){
            if(x == y)
                return true;

            if(x == null || y == null)
                return false;

            if(x.name != y.name || x.type != y.type || x.flags != y.flags)
                return false;
            // A null child list counts as equal to an empty one, so a node with childs = null
            // matches a node with an empty list but not a node with one child.
            if(x.childs == null && y.childs == null)
                return true;
            if(x.childs!=null && x.childs.Count == 0 && y.childs == null)
                return true;
            if(y.childs!=null && y.childs.Count == 0 && x.childs == null)
                return true;

            if(x.childs == null || y.childs == null || x.childs.Count != y.childs.Count)
                return false;

            for(int i = 0; i < x.childs.Count; ++i)
            {
                if(!Compare(x.childs[i], y.childs[i]))
                    return false;
            }
            return true;
        }
    }
}
