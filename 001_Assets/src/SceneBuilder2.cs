/*
 * Declares nested types that other parts of SceneBuilder2 use: a flags enum of load choices,
 * private state enums, private structs that only group arrays or file-mapping fields for passing
 * between methods, an interface for scene objects and a public raycast hit record. None of these
 * types carries behaviour of its own.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;

using UnityEngine;
using vim;
using compactp;
using aux;
using aux_iGUI3dControls;
using vib.description;
using vib.logics;
using CustomMaterials = vib.materials.CustomMaterials;

using Matrix4x4 = UnityEngine.Matrix4x4;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using Vector2 = UnityEngine.Vector2;
using Vector4 = UnityEngine.Vector4;

public sealed partial class SceneBuilder2
{
	/// <summary>
	/// Values are bit flags meant to be OR-ed together; for example NoTextures | StreamFrustum is
	/// 17. LoadAll is zero, so it means that no flag is set, and a bitwise AND can never test for
	/// it.
	/// </summary>
	[Flags]
	public enum Strategy
	{
		// load all
		LoadAll = 0,

		NoTextures = 1,

		NoLightMaps = 2,

		StreamTextures = 4,
		StreamLightMaps = 8,
		StreamFrustum = 16,
		StreamArea = 32,
	};

	private enum AnsferNativeTexture
	{
		EMPTY = 0,
		OK,
		WAIT
	}

	/// <summary>
	/// The *_Args structs below only bundle arrays under one name. Being structs, they are copied
	/// on assignment, but the arrays inside them stay shared references.
	/// </summary>
	private struct Collider_GetMesh_Args
	{
		public Vector3[] vertices;
		public int[] surface;
	}

	private struct Collider_IntersectNearest_Args
	{
		public float[] floats;
	}

	private struct Collider_New_Args
	{
		public int[] NIndexes;
	}

	private struct CreateTextureArgs
	{
		public byte[] buf;
	}

	private struct CycleBuf_AllocLodArgs
	{
		public int verticesCount;
		public int exist;
		public int[] surfaces;
	}

	private struct CycleBuf_InitArgs
	{
		public byte[] buffer;
		public byte[] byteArray;
		public Vector2[] vector2Array;
		public Vector3[] vector3Array;
		public Vector4[] vector4Array;
		public Color32[] color32Array;
		public int[] intArray;
		public int[][] int2Array;
	}

	private struct FileMap
	{
		public bool isUsed;
		public bool isBusy;

		public string fileName;
		public FileStream fileStream;

		public string blobPath;
		public long blobSize;
		public long blobOffset;

		public IntPtr basePtr;
		public uint baseOffset;
	}

	private struct LoadBvhNodesArgs
	{
		public QuantizedBvh.Node[] nodes;
	}

	private struct LoadLodArgs
	{
		public byte[] buf;

		public Vector3[] vertices;
		public Color32[] colors;
		public Vector2[] uvs1;
		public Vector2[] uvs2;
		public Vector3[] normals;
		public Vector4[] tangents;
		public Color32[] lights;

		public int[][] surfaces;
	}

	private struct LoadTextureArgs
	{
		public byte[] buf;
	}

	public interface Obj
	{
		bool GetProperty(string key, out string value);
		bool GetProperty(string key, string groupkey, out string value);

		IList<EntryStringString> LoadProperties();

		void BackLightWithColor(bool state, Color color);

		float getRadius();
		ObjectColliderDef GetColliderDef();
	}

	public struct RaycastHitObj
	{
		public object obj;
		public float distance;
		public Vector3 point;
		public Vector3 normal;
		public bool backface;
	}

	private enum ScreenShotState
	{
		None,
		/// <summary>
		/// OFF has the same value as None, so the two compare equal, and only one of them may
		/// appear as a switch case label.
		/// </summary>
		OFF = None,
		Interval,
		Request,
		ExistInterval,
		Exist
	}

	private enum SupportedTextureFormat
	{
		/// <summary>
		/// UNKNOWN is -1, so the real formats start at zero with DEFAULT.
		/// </summary>
		UNKNOWN = -1,
		DEFAULT,
		PVRTC,
		DXT
	}
}
