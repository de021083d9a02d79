/*
 * Holds a static, reassignable layer index that starts at 31, Unity's highest layer.
 */
using UnityEngine;

public class GrassRenderingReservedLayer 
{
    public static int layer_num = 31;
}
