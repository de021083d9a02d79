/*
 * Builds a quantized bounding-volume tree over leaf boxes and casts rays through it, and manages
 * texture loading and memory accounting for streamed scene content. QuantizedBvh stores boxes as
 * 16-bit integers relative to a padded world box: setQuantizationValues must run first, then
 * buildInternal partitions the leaf array recursively into a flat node array, which can be written
 * and read back with Serialize and DeSerialize. RayCast receives tree hits as (subPart,
 * triangleIndex) pairs, maps them to collider objects and keeps the nearest hit. TextureMem moves
 * a texture from storage bytes to a staging buffer to a Unity texture, updating the shared memory
 * counters at each step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using vim;
using vim.desktop;
using vim.drivers;
using Vector3 = UnityEngine.Vector3;

public sealed partial class SceneBuilder2 {
	
		public partial class QuantizedBvh {
		/// <summary>
		/// Reverses quantization per axis: divide by the scale, then add the padded minimum. With
		/// minimum -1 and scale 65533/12, the value 65533 maps back to 12 - 1 = 11.
		/// </summary>
		public Vector3 unQuantize(ref AabbV vecIn) {
			var vecOut =
				new Vector3(
					vecIn.x/m_bvhQuantization.x,
					vecIn.y/m_bvhQuantization.y,
					vecIn.z/m_bvhQuantization.z
				);

			vecOut = vecOut + m_bvhAabbMin;
			return vecOut;
		}


		/// <summary>
		/// Must run before any leaf is quantized or the tree is built, because every quantized
		/// value and every unQuantize call depends on these three vectors. Example: min 0, max 10,
		/// margin 1 gives a padded box of -1..11, a size of 12, and a scale of 65533/12 ≈ 5461 per
		/// unit.
		/// </summary>
		public void setQuantizationValues(
			Vector3 bvhAabbMin,
			Vector3 bvhAabbMax,
			float quantizationMargin = 1)
		{
			Vector3 Quantization = new Vector3(quantizationMargin, quantizationMargin, quantizationMargin);
			m_bvhAabbMin = bvhAabbMin - Quantization;
			m_bvhAabbMax = bvhAabbMax + Quantization;
			var aabbSize = m_bvhAabbMax - m_bvhAabbMin;
			// 65533 is two below the 16-bit maximum, so a quantized coordinate fits in a ushort
			// with some headroom.
			const uint VALUE = ((1 << 16) - 1) - 2;
			m_bvhQuantization = new Vector3(VALUE, VALUE, VALUE).div(ref aabbSize);
		}

		/// <summary>
		/// Consumes quantizedLeafNodes, which must already hold quantized leaves, and writes the
		/// flat tree into m_quantizedContiguousNodes, with m_curNodeIndex ending as the number of
		/// nodes used.
		/// </summary>
		public void buildInternal()
		{
			int numLeafNodes = quantizedLeafNodes.Length;
			// A binary tree over n leaves has 2n-1 nodes. A packed ex node uses 2 slots for k
			// leaves where k ≥ 2, which is never more than 2k-1, so 2n slots always suffice.
			m_quantizedContiguousNodes = new Node[2 * numLeafNodes];
			m_curNodeIndex = 0;
			buildTree(0, numLeafNodes);
			// Leaves are released after the build, so getAabbMin, getAabbMax and the other
			// leaf-reading helpers cannot be used afterwards.
			quantizedLeafNodes = null;
		}

		/// <summary>
		/// Computes the mean of the box centers in the range, then the per-axis variance of the
		/// centers around that mean, and lets maxAxis choose the split axis from that variance
		/// vector.
		/// </summary>
		int calcSplittingAxis(int startIndex, int endIndex)
		{
			int i;

            var means = Vector3.zero;
			var variance = Vector3.zero;

            int numIndices = endIndex - startIndex;

			for (i = startIndex; i < endIndex; i++)
			{
				var center = 0.5f * (getAabbMax(i) + getAabbMin(i));
				means += center;
			}
			means *= (1f / numIndices);

			for (i = startIndex; i < endIndex; i++)
			{
				var center = 0.5f * (getAabbMax(i) + getAabbMin(i));
				var diff2 = center - means;
                diff2 = diff2.mul(ref diff2);
				variance += diff2;
			}
			// buildTree calls this only with at least two leaves, so numIndices - 1 is never zero.
			// The divisor is the same for all axes, so it does not change which axis is chosen.
			variance *= (1.0f / ( numIndices - 1) );

			return variance.maxAxis();
		}

		/// <summary>
		/// Partitions the leaves in place around the mean center on splitAxis and returns the first
		/// index of the second half. Leaves whose center is strictly above the mean are moved to
		/// the front by swapping.
		/// </summary>
		int sortAndCalcSplittingIndex(int startIndex, int endIndex, int splitAxis){
			int i;
			int splitIndex = startIndex;
			int numIndices = endIndex - startIndex;

            float splitValue;

			var means = Vector3.zero;
			for (i = startIndex; i < endIndex; i++)
			{
				var center = 0.5f * (getAabbMax(i) + getAabbMin(i));
				means += center;
			}
			means *= (1f / numIndices);

			splitValue = means[splitAxis];

			//sort leafNodes so all values larger then splitValue comes first, and smaller values start from 'splitIndex'.
			for (i = startIndex; i < endIndex; i++)
			{
				var center = 0.5f * (getAabbMax(i) + getAabbMin(i));
				// Centers equal to the mean stay in the back part, so if all centers are equal,
				// splitIndex stays at startIndex and the balance check below takes over.
				if (center[splitAxis] > splitValue)
				{
					//swap
					swapLeafNodes(i, splitIndex);
					splitIndex++;
				}
			}
			
			//if the splitIndex causes unbalanced trees, fix this by using the center in between startIndex and endIndex
			//otherwise the tree-building might fail due to stack-overflows in certain cases.
			var rangeBalancedIndices = numIndices/3;
            // Example: start 0, end 9 gives a range of 3, so any split ≤ 3 or ≥ 5 is rejected.
            // With 2 leaves the range is 0 and every split is rejected, which forces the midpoint.
            var unbal = (splitIndex <= (startIndex + rangeBalancedIndices)) || (splitIndex >= (endIndex - 1 - rangeBalancedIndices));

            if (unbal)
            {
                // A forced midpoint, like any split that passes the check, lies strictly between
                // start and end when there are at least two leaves. Both children are then
                // non-empty, so the recursion always shrinks.
                splitIndex = startIndex + (numIndices >> 1);
            }

            return splitIndex;
		}

		private void swapLeafNodes(int i, int splitIndex){
  			var tmp = quantizedLeafNodes[i];
			quantizedLeafNodes[i] = quantizedLeafNodes[splitIndex];
			quantizedLeafNodes[splitIndex] = tmp;
		}

		private void assignInternalNodeFromLeafNode(int internalNode,int leafNodeIndex)
		{
			m_quantizedContiguousNodes[internalNode] = quantizedLeafNodes[leafNodeIndex];
		}

		/// <summary>
		/// Packs up to 9 leaves into two consecutive nodes, but only when every leaf shares the
		/// first leaf's part id. Otherwise it returns false and writes nothing.
		/// </summary>
		bool assignInternalNodeFromLeafNodeEx(int internalNode, int leafNodeIndex, int numIndices)
		{
			numIndices--;
			// After the decrement, numIndices counts only the extra leaves that follow the first
			// one, so at most 8.
			int partId = quantizedLeafNodes[leafNodeIndex].getPartId();
			for (int i = 0; i < numIndices; i++)
				if ((partId != quantizedLeafNodes[leafNodeIndex + 1 + i].getPartId()))
					return false;

			// The box starts as the first leaf's quantized box. Each extra leaf is merged by
			// unquantizing and re-quantizing it.
			m_quantizedContiguousNodes[internalNode].aabbMin = quantizedLeafNodes[leafNodeIndex].aabbMin;
			m_quantizedContiguousNodes[internalNode].aabbMax = quantizedLeafNodes[leafNodeIndex].aabbMax;
			for (int i = 0; i < numIndices; i++)
				mergeInternalNodeAabb(internalNode, getAabbMin(leafNodeIndex + 1 + i), getAabbMax(leafNodeIndex + 1 + i));

			// Encodes part id, first triangle index and extra count into one int. The count is
			// nonzero, so isExNode is true, and the int stays non-negative whenever the part id
			// fits, so the node still reads as a leaf.
			m_quantizedContiguousNodes[internalNode].setInfo(partId, quantizedLeafNodes[leafNodeIndex].getTriangleIndex(), numIndices);

			// The second slot holds no box. Its int and six ushort fields carry up to 8 extra
			// triangle indices, as laid out in setExTriangleIndex.
			Node node = new Node();

			for (int i = 0; i < numIndices; i++)
				node.setExTriangleIndex(i, quantizedLeafNodes[leafNodeIndex + 1 + i].getTriangleIndex());

			m_quantizedContiguousNodes[internalNode + 1] = node;
			return true;
		}

		Vector3 getAabbMin(int nodeIndex)
		{
			return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMin);
		}

		Vector3 getAabbMax(int nodeIndex)
		{
			return unQuantize(ref quantizedLeafNodes[nodeIndex].aabbMax);
		}

		void setInternalNodeAabbMin(int nodeIndex, ref Vector3 aabbMin)
		{
			quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMin, ref aabbMin, false);
		}

		private void setInternalNodeAabbMax(int nodeIndex, ref Vector3 aabbMax)
		{
			quantize(ref m_quantizedContiguousNodes[nodeIndex].aabbMax, ref aabbMax, true);
		}


		/// <summary>
		/// Stores the escape index negated, which is what lets isLeafNode tell internal nodes
		/// (negative) from leaves (zero or positive).
		/// </summary>
		void setInternalNodeEscapeIndex(int nodeIndex, int escapeIndex)
		{
			m_quantizedContiguousNodes[nodeIndex].m_escapeIndexOrTriangleIndex = -escapeIndex;
		}

		/// <summary>
		/// Quantizes the incoming bounds, passing false for the minimum and true for the maximum,
		/// then widens the node's integer box per axis to include them.
		/// </summary>
		void mergeInternalNodeAabb(int nodeIndex, Vector3 newAabbMin, Vector3 newAabbMax)
		{
			AabbV tmpAabbMin = new AabbV();
			AabbV tmpAabbMax = new AabbV();
			quantize(ref tmpAabbMin,ref newAabbMin, false);
			quantize(ref tmpAabbMax, ref newAabbMax, true);

			// Node is a struct, so this is a copy and has to be written back at the end, or the
			// merge is lost.
			var node = m_quantizedContiguousNodes[nodeIndex];
			node.aabbMin.x = (node.aabbMin.x > tmpAabbMin.x) ? tmpAabbMin.x : node.aabbMin.x;
			node.aabbMax.x = (node.aabbMax.x < tmpAabbMax.x) ? tmpAabbMax.x : node.aabbMax.x;

			node.aabbMin.y = (node.aabbMin.y > tmpAabbMin.y) ? tmpAabbMin.y : node.aabbMin.y;
			node.aabbMax.y = (node.aabbMax.y < tmpAabbMax.y) ? tmpAabbMax.y : node.aabbMax.y;

			node.aabbMin.z = (node.aabbMin.z > tmpAabbMin.z) ? tmpAabbMin.z : node.aabbMin.z;
			node.aabbMax.z = (node.aabbMax.z < tmpAabbMax.z) ? tmpAabbMax.z : node.aabbMax.z;
			m_quantizedContiguousNodes[nodeIndex] = node;
		}

		public delegate void NodeOverlapCallback(int subPart, int triangleIndex);

		public delegate void NodeCallback(ref Node node, int subPart, int triangleIndex);

        /// <summary>
        /// Emits nodes in depth-first pre-order starting at m_curNodeIndex. It creates one leaf for
        /// a single entry, a packed ex node pair when allowed, or an internal node followed by its
        /// left and right subtrees.
        /// </summary>
        private void buildTree(int startIndex, int endIndex)
        {
            int curIndex = m_curNodeIndex;

            int numIndices = endIndex - startIndex;

			if (numIndices == 1)
			{
                // We have only one node and create one leaf node from it
				assignInternalNodeFromLeafNode(m_curNodeIndex, startIndex);
				m_curNodeIndex++;
				return;
			}

			// Packing is tried only when useExNode is set and the range has at most 9 leaves. If
			// the parts differ, the normal split path follows.
			if (useExNode)
				if (numIndices <= 9)
					if (assignInternalNodeFromLeafNodeEx(m_curNodeIndex, startIndex, numIndices))
					{
						m_curNodeIndex += 2;
						return;
					}

			//calculate Best Splitting Axis and where to split it. Sort the incoming 'leafNodes' array within range 'startIndex/endIndex'.
			int splitAxis = calcSplittingAxis(startIndex,endIndex);
			int splitIndex = sortAndCalcSplittingIndex(startIndex,endIndex,splitAxis);

			int internalNodeIndex = m_curNodeIndex;
			// The box is first set inverted, with the minimum at the padded maximum and the
			// maximum at the padded minimum, so the first merge replaces both bounds.
			setInternalNodeAabbMin(m_curNodeIndex, ref m_bvhAabbMax);
			setInternalNodeAabbMax(m_curNodeIndex, ref m_bvhAabbMin);

			for (int i = startIndex; i < endIndex; i++)
			{
				mergeInternalNodeAabb(m_curNodeIndex, getAabbMin(i), getAabbMax(i));
			}
			m_curNodeIndex++;

			//build left child tree
			buildTree(startIndex, splitIndex);

			//build right child tree
			buildTree(splitIndex, endIndex);

			// The escape index is the number of nodes in this subtree, including the node itself,
			// so skipping it from internalNodeIndex lands on the next sibling.
			int escapeIndex = m_curNodeIndex - curIndex;

			setInternalNodeEscapeIndex(internalNodeIndex, escapeIndex);
		}

		/// <summary>
		/// Writes 40 header bytes (nine floats and the node count), then 16 bytes per node (an int
		/// and six ushorts), then 16 zero bytes. DeSerialize relies on this layout.
		/// </summary>
		public void Serialize(BinaryWriter st)
		{
			st.Write(m_bvhAabbMin.x);
			st.Write(m_bvhAabbMin.y);
			st.Write(m_bvhAabbMin.z);
			st.Write(m_bvhAabbMax.x);
			st.Write(m_bvhAabbMax.y);
			st.Write(m_bvhAabbMax.z);
			st.Write(m_bvhQuantization.x);
			st.Write(m_bvhQuantization.y);
			st.Write(m_bvhQuantization.z);
			st.Write(m_curNodeIndex);
			for (int i = 0; i < m_curNodeIndex; i++)
			{
				var node = m_quantizedContiguousNodes[i];
				st.Write(node.m_escapeIndexOrTriangleIndex);
				st.Write(node.aabbMin.x);
				st.Write(node.aabbMin.y);
				st.Write(node.aabbMin.z);
				st.Write(node.aabbMax.x);
				st.Write(node.aabbMax.y);
				st.Write(node.aabbMax.z);
			};
			// The 16-byte zero tail matches the (m_curNodeIndex + 1) length check in DeSerialize.
			for (int i = 0; i < 16; i++)
				st.Write((byte)0);
		}

		/// <summary>
		/// Reads the layout written by Serialize. lenght is the byte count available for this block
		/// and is used only to validate the node count before allocating.
		/// </summary>
		public void DeSerialize(BinaryReader st, int lenght)
		{
			m_bvhAabbMin = new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
			m_bvhAabbMax = new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
			m_bvhQuantization = new Vector3(st.ReadSingle(), st.ReadSingle(), st.ReadSingle());
			m_curNodeIndex = st.ReadInt32();
			// Removes the 40-byte header, leaving room for nodes plus the tail.
			lenght -= 10 * 4;
			// Each node takes 2*2*4 = 16 bytes, and the extra one covers the tail. Example: 100
			// nodes require at least 1616 bytes after the header.
			if (m_curNodeIndex < 0 || (m_curNodeIndex + 1) * (2 * 2 * 4) > lenght)
				throw new Exception("Error data of QuantizedBvh");
			// One spare default node is allocated past the last one read. The zero tail itself is
			// not consumed from the stream.
			m_quantizedContiguousNodes = new Node[m_curNodeIndex + 1];
			for (int i = 0; i < m_curNodeIndex; i++)
			{
				var node = new Node();
				node.m_escapeIndexOrTriangleIndex = st.ReadInt32();
				node.aabbMin.x = st.ReadUInt16();
				node.aabbMin.y = st.ReadUInt16();
				node.aabbMin.z = st.ReadUInt16();
				node.aabbMax.x = st.ReadUInt16();
				node.aabbMax.y = st.ReadUInt16();
				node.aabbMax.z = st.ReadUInt16();
				m_quantizedContiguousNodes[i] = node;
			};
		}


		/// <summary>
		/// Packs either an internal node or a leaf into one int plus two ushort triples. A negative
		/// int holds an escape index. A non-negative int keeps the triangle index in bits 0 to 15,
		/// the extra-triangle count in bits 16 to 19, and the part id from bit 20 up.
		/// </summary>
		public struct Node
		{
			public int m_escapeIndexOrTriangleIndex;
			public AabbV aabbMin;
			public AabbV aabbMax;

			public bool isLeafNode()
			{
				return m_escapeIndexOrTriangleIndex >= 0;
			}
			public int getEscapeIndex()
			{
				return -m_escapeIndexOrTriangleIndex;
			}
			public int getTriangleIndex()
			{
				// The constant's complement is 0xFFFF, so only the low 16 bits are kept.
				const uint ui_b_11 = ~((1u << 16) - 1);
				return m_escapeIndexOrTriangleIndex & (int)~ui_b_11;
			}

			public const int MAX_NUM_PARTS_IN_BITS = 11;
			public const int MAX_NUM_CLUSTER_IN_BITS = 4;

			/// <summary>
			/// An arithmetic shift by 20 drops the triangle index and the extra count.
			/// </summary>
			public int getPartId()
			{
				return m_escapeIndexOrTriangleIndex >> 20;
			}

			/// <summary>
			/// The mask is 0xF after complement, so this tests the 4-bit extra-triangle count in
			/// bits 16 to 19.
			/// </summary>
			public bool isExNode()
			{
				const uint b_16 = ~((1u << 4) - 1);
				var v = (m_escapeIndexOrTriangleIndex >> 16) & (int)~b_16;
				return v != 0;
			}

			public void getInfo(out int part, out int triangleIndex, out int exTriangles)
			{
				const uint ui_b_31 = 0;
				const uint ui_b_11_0 = ~((1u << 16) - 1);

				triangleIndex = m_escapeIndexOrTriangleIndex & (int)~ui_b_11_0;
				var n = m_escapeIndexOrTriangleIndex >> 16;
				part = n >> 4;
				exTriangles = n & (int)~(ui_b_31 | 0xFFFFFFF0);
			}

			/// <summary>
			/// Example: part 3, triangle 7, 2 extras gives v = 0x32 and a stored value of 0x320007.
			/// triangleIndex must fit in 16 bits, or it spills into the count field.
			/// </summary>
			public void setInfo(int part,int triangleIndex,int exTriangles)
			{
				int v = part << 4 | exTriangles;
				m_escapeIndexOrTriangleIndex = ((v << 16) | triangleIndex);
			}

			/// <summary>
			/// Slots 0 and 1 are the low and high halves of the int, and slots 2 to 7 are the six
			/// box ushorts, so one follow-up node holds up to 8 indices.
			/// </summary>
			public int getExTriangleIndex(int i)
			{
				switch (i)
				{
					case 0: return m_escapeIndexOrTriangleIndex & 0xFFFF;
					case 1: return (m_escapeIndexOrTriangleIndex >> 16) & 0xFFFF;
					case 2: return aabbMin.x;
					case 3: return aabbMin.y;
					case 4: return aabbMin.z;
					case 5: return aabbMax.x;
					case 6: return aabbMax.y;
					case 7: return aabbMax.z;
				}
				return 0;
			}

			public void setExTriangleIndex(int i,int triangleIndex)
			{
				switch (i)
				{
					case 0: m_escapeIndexOrTriangleIndex |= triangleIndex; break;
					case 1: m_escapeIndexOrTriangleIndex |= triangleIndex << 16; break;
					case 2: aabbMin.x = (ushort)triangleIndex; break;
					case 3: aabbMin.y = (ushort)triangleIndex; break;
					case 4: aabbMin.z = (ushort)triangleIndex; break;
					case 5: aabbMax.x = (ushort)triangleIndex; break;
					case 6: aabbMax.y = (ushort)triangleIndex; break;
					case 7: aabbMax.z = (ushort)triangleIndex;
						break;
					default: break;
				}
			}
		};

		/// <summary>
		/// Quantized coordinates in 0..65535. In the second node of an ex pair, these fields hold
		/// triangle indices instead.
		/// </summary>
		public struct AabbV
		{
			public ushort x, y, z;
		}

		private enum Code
		{
			INSIDE = 0, OUTSIDE = 1, PARTIAL = 2
		}

		}
	/// <summary>
	/// Collects the nearest hit for one ray against collider objects. The tree visitor calls
	/// bvhCallback once for each candidate, and ReSet must run before every query.
	/// </summary>
	private class RayCast
	{
		public Ray ray;
		public Vector3 ray_end;
		public int layerMask;
		public float maxDistance;
		public float maxDistance2;
		public float nearestDistance2;
		public ObjectColliderMem nearest;
		public Vector3 nearestNormal;
		public bool nearestBackface;
		public Vector3 nearest_vert0;
		public Vector3 nearest_vert1;
		public Vector3 nearest_vert2;
		public QuantizedBvh.NodeOverlapCallback bvhCallback;
		Vector3 bhvo_vert0;
		Vector3 bhvo_vert1;
		Vector3 bhvo_vert2;
		public bool check4transparency = true;

		public RayCast()
		{
			bvhCallback = bvhCallBackEvent;
		}

		/// <summary>
		/// Rebuilds a collider list index from the pair, so subPart 1 with triangleIndex 5 gives
		/// 65541. Out-of-range indices are ignored. Errored, unloaded, disabled and layer-masked
		/// objects are skipped, and transparent ones are skipped unless check4transparency is
		/// false.
		/// </summary>
		void bvhCallBackEvent(int subPart, int triangleIndex)
		{
			int i = (subPart << 16) | triangleIndex;
			var SB = SceneBuilder2.Instance;
			if (i < 0 || i >= SB.objectsColliderList.Count)
				return;
			var obj = SB.objectsColliderList[i];
			if (!obj.error && obj.Loaded(SB) && obj.enabled)
                if (!check4transparency || !obj.transparency)
                    if ((layerMask & obj.layerMask) != 0)
                    {
                        float dist2 = 0;
                        var normal = new Vector3();
                        var backface = false;
                        if (intersect(obj, ref dist2, ref normal, ref backface))
                            if (dist2 <= maxDistance2)
                            {
                                // ReSet sets nearestDistance2 to maxDistance2, so while nearest is
                                // null, a hit exactly at the maximum distance is still accepted.
                                if (nearest == null || dist2 < nearestDistance2)
                                {
                                    nearest = obj;
                                    nearestDistance2 = dist2;
                                    nearestNormal = normal;
                                    nearestBackface = backface;

                                    nearest_vert0 = bhvo_vert0;
                                    nearest_vert1 = bhvo_vert1;
                                    nearest_vert2 = bhvo_vert2;
                                }
                            }
                    }
		}

		/// <summary>
		/// Moves both ray endpoints into the object's local space with the inverse matrix, tests
		/// there, then maps the hit point, normal and triangle vertices back to world space.
		/// Because of this, dist2 is measured in world units.
		/// </summary>
		bool intersect(ObjectColliderMem obj, ref float dist2, ref Vector3 normal, ref bool backface)
		{
			var m = obj.instanceInverseMatrix;
			// The segment runs from the ray origin to ray_end, so the hit range is limited by
			// maxDistance set in ReSet.
			var from = m.MultiplyPoint3x4(ray.origin);
			var to = m.MultiplyPoint3x4(ray_end);
			var t = obj.colliderMem.Intersect(from, to, ref normal, ref backface);
			if (t > 0)
			{
				var r = new Ray(from, m.MultiplyVector(ray.direction));
				var localPoint = r.GetPoint(t);
				var worldPoint = obj.instanceMatrix.MultiplyPoint3x4(localPoint);
				dist2 = (worldPoint - ray.origin).sqrMagnitude;
				normal = obj.instanceMatrix.MultiplyVector(normal);

                obj.colliderMem.GetIntersectTriangle(ref bhvo_vert0, ref bhvo_vert1, ref bhvo_vert2);
                bhvo_vert0 = obj.instanceMatrix.MultiplyPoint3x4(bhvo_vert0);
                bhvo_vert1 = obj.instanceMatrix.MultiplyPoint3x4(bhvo_vert1);
                bhvo_vert2 = obj.instanceMatrix.MultiplyPoint3x4(bhvo_vert2);
				return true;
			}
			// A miss reports a huge squared distance, which the caller's maxDistance2 check never
			// accepts.
			dist2 = 1e18f;
			return false;
		}

		/// <summary>
		/// Clears the previous result and derives the segment end and the squared limits used by
		/// the callback.
		/// </summary>
		public void ReSet(Ray ray, float maxDistance, int layerMask)
		{
			this.ray = ray;
			ray_end = ray.GetPoint(maxDistance);
			this.maxDistance = maxDistance;
			maxDistance2 = maxDistance * maxDistance;
			nearestDistance2 = maxDistance2;
			this.layerMask = layerMask;
			nearest = null;
		}
	}

	/// <summary>
	/// Tracks one texture or lightmap through loading and creation, its estimated memory and its
	/// use count. Load reads raw bytes into a staging buffer, and Update turns that buffer into a
	/// Unity texture and then frees it.
	/// </summary>
	private class TextureMem
	{
		public bool isLightMap;
		public TextureDef def;
		public int memSize;
		public bool instanceCreated;
		public Texture2D instance;
		public IntPtr native = IntPtr.Zero;
		public byte[] buffer;
		public bool error = false;
		/// <summary>
		/// -1 means not yet initialised. InitUseCounter moves it to 0, and Use and UnUse change it
		/// from there.
		/// </summary>
		public int useCounter = -1;
		public int popularity = 0;
		public int strategy_tick = 0;

		public int indx { get; private set; }

		public TextureMem(int indx, bool isLightMap, TextureDef def)
		{
			this.indx = indx;
			this.isLightMap = isLightMap;
			this.def = def;
			// memSize is an estimate, not a measured size. For non-lightmaps the base size is
			// multiplied by 4/3 for mip levels, so a 1024x1024 PNG gives 4194304 * 4/3 = 5592405
			// bytes.
			if (isLightMap)
				memSize = (int)(def.width * def.height * 4);
			else
				switch (def.format)
				{
					default:
					case TextureDef.ImageFormat.Undefined:
					case TextureDef.ImageFormat.PNG:
						memSize = (int)(def.width * def.height * 4 * 4 / 3.0);
						break;
					case TextureDef.ImageFormat.DXT1:
						// DXT1 counts 4x4 blocks rounded up at 8 bytes each, so 256x256 gives
						// 64*64*8 = 32768, then 43690 with mips. DXT5 uses 16 bytes per block.
						memSize = (int)(((def.width + 3) / 4 * ((def.height + 3) / 4)) * 8 * 4 / 3.0);
						break;
					case TextureDef.ImageFormat.DXT5:
						memSize = (int)(((def.width + 3) / 4 * ((def.height + 3) / 4)) * 16 * 4 / 3.0);
						break;
					case TextureDef.ImageFormat.PVRTCI_4bpp_RGB:
					case TextureDef.ImageFormat.PVRTCI_4bpp_RGBA:
						int bpp1 = 32;
						int w1 = def.width / 8;
						int h1 = def.height / 4;
						int pp1 = 2;
						if (w1 < 2) w1 = 2;
						if (h1 < 2) h1 = 2;
						// Each dimension is clamped to at least 2. For 256x256 this gives 32*64*8
						// = 16384, then 21845 after the 4/3 factor.
						int s1 = (w1 * h1) * ((bpp1 * pp1) / 8);
						memSize = (int)((s1) * 4 / 3.0);
						break;
					case TextureDef.ImageFormat.PVRTCI_2bpp_RGB:
					case TextureDef.ImageFormat.PVRTCI_2bpp_RGBA:
						int bpp = 16;
						int w = def.width / 4;
						int h = def.height / 4;
						int pp = 4;
						if (w < 2) w = 2;
						if (h < 2) h = 2;
						int s = (w * h) * ((bpp * pp) / 8);
						memSize = (int)((s) * 4 / 3.0);
						break;
				}
		}

		public bool IsNative { get { return def.format != TextureDef.ImageFormat.PNG && def.format != TextureDef.ImageFormat.Undefined; } }

		/// <summary>
		/// popularity increases only on the first step from -1 to 0.
		/// </summary>
		public void InitUseCounter()
		{
			if (useCounter == -1)
			{
				useCounter = 0;
				popularity++;
			}
		}

		/// <summary>
		/// Counts this texture toward the current strategy pass at most once per tick. It returns
		/// false if the texture was already counted or its kind is disabled. Only with bInc does it
		/// record the tick and add memSize.
		/// </summary>
		public bool MemCheck(SceneBuilder2 SB, bool bInc)
		{
			if (strategy_tick != SB.strategy_cur_tick)
			{
				if (bInc)
					strategy_tick = SB.strategy_cur_tick;
				if (isLightMap)
				{
					if (SB.strategyIsNoLightMaps)
						return false;
				}
				else
					if (SB.strategyIsNoTextures)
						return false;
				if (bInc)
					SB.strategy_cur_check_mem += memSize;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Adjusts the per-kind and total memory counters under the shared lock. Each increase in
		/// Load is matched by a decrease when the instance is destroyed.
		/// </summary>
		void MemInc(SceneBuilder2 SB, bool bInc)
		{
			int s = bInc ? memSize : -memSize;
			lock (SB.strategy_lock_mem)
			{
				if (isLightMap)
					SB.strategy_cur_mem_lightmaps += s;
				else
					SB.strategy_cur_mem_textures += s;
				SB.strategy_cur_mem += s;
			}
		}

		/// <summary>
		/// Tracks staging-buffer bytes by the stored length. It is increased in Load and decreased
		/// when Update frees the buffer.
		/// </summary>
		public void MemBufInc(SceneBuilder2 SB, bool bInc)
		{
			lock (SB.strategy_lock_mem)
				SB.strategy_cur_mem_buf += (int)(bInc ? def.storage.lenght : -def.storage.lenght);
		}

		public void UnUse()
		{
			lock (this)
			{
				--useCounter;
				RemoveUnUsed();
			}
		}

		/// <summary>
		/// Destroys the texture only when the use count is exactly 0 and streaming is enabled for
		/// its kind. Otherwise the instance stays resident.
		/// </summary>
		public void RemoveUnUsed()
		{
			lock (this)
				if (useCounter == 0)
				{
					if (isLightMap)
					{ if (!SceneBuilder2.THIS.strategyIsStreamLightMaps) return; }
					else if (!SceneBuilder2.THIS.strategyIsStreamTextures) return;
					if (instanceCreated)
					{
						UnityEngine.Object.Destroy(instance);
						instance = null;
						instanceCreated = false;
						if (native != IntPtr.Zero)
						{
							SceneBuilder2.SceneBuilder_DeleteTexture(native);
							native = IntPtr.Zero;
						}
						MemInc(SceneBuilder2.THIS, false);
					}
				}
		}

		public bool Used()
		{
			return useCounter > 0;
		}

		public void Use()
		{
			lock (this)
			{
				++useCounter;
			}
		}

		/// <summary>
		/// Returns false only when no staging buffer could be allocated, so the caller can retry.
		/// Every other outcome returns true, including when work is already done or in progress, on
		/// error, and when the current strategy turns off this kind.
		/// </summary>
		public bool Load(SceneBuilder2 SB)
		{
			if (instanceCreated || buffer != null || native != IntPtr.Zero || error)
				return true;

			// Zero-length storage is marked as an error rather than read.
			if (def.storage.lenght == 0)
			{
				error = true;
				return true;
			}

			if (isLightMap)
			{
				if (SB.strategyIsNoLightMaps)
					return true;
			}
			else if (SB.strategyIsNoTextures)
					return true;

			// Memory is counted as soon as the buffer exists, before reading, so the counters
			// already include a load in progress.
			if(!SceneBuilder2.CycleBuf.AllocTextureBuf(this, (int)def.storage.lenght))
				return false;
			MemBufInc(SB, true);
			MemInc(SB, true);
			try
			{
				lock (SB.storage.UpdateMonitor)
				{
					string name;
					long pos;
					if (SB.getSharedFile(SB, def.storage.blob_index, -1, out name, out pos))
					{
						LoadTextureArgs args = new LoadTextureArgs() { buf = buffer };
						// The argument object is pinned so its address stays fixed for the native
						// read, and it is released right after.
						var args_h = GCHandle.Alloc(args, GCHandleType.Pinned);

						var res = SceneBuilder_LoadTexture(SB.sharedFileStream.Handle, (long)(pos + def.storage.offset), (int)def.storage.lenght, args_h.AddrOfPinnedObject());
						args_h.Free();
						if (!res)
							throw new Exception(string.Format("Error reading texture from file {0}", name));
					}
					else
					{
						// Used when no shared file is available: opens the blob entry and copies
						// the stored range into the buffer.
						using (var stream = SB.storage.OpenEntry(SB.getBlobPath(def.storage.blob_index)))
						{
							stream.Position = (long)def.storage.offset;
							stream.Read(buffer, 0, (int)def.storage.lenght);
						}
					}
				}
			}
			catch (System.Exception e)
			{
				// Errors are logged through UnityDispatcher and only mark the texture, so the
				// loading thread keeps running.
				UnityDispatcher.BeginInvoke(delegate { DebugConsole.LogError("SceneBuilder thread: {0}", e.ToString()); });
				error = true;
			}
			finally
			{
			}

			// Native formats are queued for a further native load step. Update waits for native to
			// be set before it creates the texture.
			if (IsNative && !error)
				SB.threadAddForLoadNativeTexture(this);
			return true;
		}

		void LoadNative()
		{
			if (instanceCreated || buffer == null || native != IntPtr.Zero || error)
				return;
		}

		/// <summary>
		/// Must be called repeatedly until instanceCreated is set. For native formats it returns
		/// without doing anything until native is non-zero. On error, and after any creation
		/// attempt, it frees the staging buffer and its count.
		/// </summary>
		public void Update()
		{
			if (instanceCreated)
				return;

			if (error)
			{
				if (buffer != null)
				{
					MemBufInc(SceneBuilder2.THIS, false);
					SceneBuilder2.CycleBuf.FreeTextureBuf(this);
				}
				return;
			}

			if (buffer == null)
				return;

			if (isLightMap)
			{
				instance = new Texture2D(0, 0, TextureFormat.ARGB32, false);
				// Lightmaps are decoded as ARGB32 with point filtering, and Apply(false, true)
				// uploads them and drops the CPU copy.
				if (!instance.LoadImage(buffer))
				{
					DebugConsole.LogError("Can't load image for lightMap, blob: {0}", SceneBuilder2.THIS.getBlobPath(def.storage.blob_index));
					error = true;
				}
				else
				{
					instance.Apply(false, true);
					instance.anisoLevel = 0;
					instance.filterMode = FilterMode.Point;
					instanceCreated = true;
				}
			}
			else
			if (IsNative)
			{
				if (native == IntPtr.Zero)
					return;
				if (native != IntPtr.Zero)
				{
					var fmt = TextureFormat.DXT1;
					switch (def.format)
					{
						case TextureDef.ImageFormat.DXT1: fmt = TextureFormat.DXT1; break;
						case TextureDef.ImageFormat.DXT5: fmt = TextureFormat.DXT5; break;
					}
					instance = Texture2D.CreateExternalTexture((int)def.width, (int)def.height, fmt, true, true, native);
					if (instance == null)
					{
						DebugConsole.LogError("Can't create external DXTtexture, blob: {0}", SceneBuilder2.THIS.getBlobPath(def.storage.blob_index));
						error = true;
					}
					if(!error)
						instance.filterMode = FilterMode.Trilinear;
					instanceCreated = true;
				}
			}
			else
			{
				instance = new Texture2D(2, 2);
				if (!instance.LoadImage(buffer))
				{
					DebugConsole.LogError("Can't load image for texture, blob: {0}", SceneBuilder2.THIS.getBlobPath(def.storage.blob_index));
					error = true;
				}
				else
				{
					instance.filterMode = FilterMode.Trilinear;
					if(SceneBuilder2.THIS.bMakeTextureReadOnly)
						instance.Apply(true, true);
					instanceCreated = true;
				}
			}
			// The staging buffer is released whether creation succeeded or failed, because the
			// texture no longer needs it.
			MemBufInc(SceneBuilder2.THIS, false);
			SceneBuilder2.CycleBuf.FreeTextureBuf(this);
			// A failed creation destroys any partial instance and undoes the MemInc from Load, so
			// the counters return to their earlier values.
			if (error)
			{
				if (instance != null)
				{
					UnityEngine.Object.Destroy(instance);
					instance = null;
					if (native != IntPtr.Zero)
					{
						SceneBuilder2.SceneBuilder_DeleteTexture(native);
						native = IntPtr.Zero;
					}
				}
				MemInc(SceneBuilder2.THIS, false);
			}
		}


		/// <summary>
		/// Takes a use reference, then runs Load and Update in one go. A native-format texture may
		/// still return false here, because Update waits for the native pointer.
		/// </summary>
		public bool LoadAndCreate()
		{
			if (instanceCreated)
				return true;
			Use();
			Load(SceneBuilder2.THIS);
			Update();
			return instanceCreated;
		}
	};

	/// <summary>
	/// Close and Dispose do nothing here, so disposing this reader leaves the underlying stream
	/// open for other readers.
	/// </summary>
	private class BinaryReaderNoClose : System.IO.BinaryReader
	{
		public BinaryReaderNoClose(System.IO.Stream input) : base(input) { }
		public override void Close() { }
		protected override void Dispose(bool disposing) { }
	};

	public abstract class ObjectBaseMem
	{
		public bool error { get; protected set; }
		public bool isCreated { get; protected set; }
		[NonSerialized] public Vector3 pos = new Vector3();
		[NonSerialized] public Matrix4x4 instanceMatrix;
		[NonSerialized] public bool enabled = true;
		[NonSerialized] public float radius;
		[NonSerialized] public float radius2;
		[NonSerialized] public int layerMask;
		[NonSerialized] public int strategy_tick;
		[NonSerialized] public float distanceToCamera;
		[NonSerialized] public int lastTick = -10000;
		[NonSerialized] public int currentLod = -1;

		protected ObjectBaseMem()
		{
		}

		public virtual void InitUseCounter()
		{}

		public virtual bool PreCreate()
		{
			return false;
		}

		public virtual void LoadAndCreate()
		{}
	}

	/// <summary>
	/// Sorts by ascending distanceToCamera, treating differences within Mathf.Epsilon as ties. Ties
	/// fall back to hash codes, so two distinct objects rarely compare equal. T must be an
	/// ObjectBaseMem, or the cast yields null.
	/// </summary>
	private class ObjectBaseMemComparer<T> : IComparer<T>
	{
		public int Compare(T x, T y)
		{
			// The subtraction is used only for its sign, so the result is always -1 or 1 unless
			// the distances tie.
			float dist = (x as ObjectBaseMem).distanceToCamera - (y as ObjectBaseMem).distanceToCamera;

			if (Mathf.Abs(dist) > Mathf.Epsilon)
			{
				if (dist > 0) return 1;
				else return -1;
			}
			else return (x.GetHashCode() - y.GetHashCode());
		}
	}

	private class ObjectMemComparer<T> : IComparer<T>
	{
		public int Compare(T x, T y)
		{
			float dist = (x as ObjectMem).distanceToCamera - (y as ObjectMem).distanceToCamera;

			if (Mathf.Abs(dist) > Mathf.Epsilon)
			{
				if (dist > 0) return 1;
				else return -1;
			}
			else return (x.GetHashCode() - y.GetHashCode());
		}
	}

	private class BacklightObjectWrapper
	{
		public Mesh backlightMesh { get; set; }
		public Material backlightMaterial { get; set; }
		public ObjectColliderMem backlightObject {get; set;}
	}

	/// <summary>
	/// One axis of a clipping box: a normal n with two plane offsets d1 and d2. Clone copies all
	/// three values, and Vector3 is a struct, so the copy is independent.
	/// </summary>
	public class TwoPlanes
	{
		public Vector3  n;
		public float d1;
		public float d2;

		public TwoPlanes Clone()
		{
			return new TwoPlanes() { n = n, d1 = d1, d2 = d2 };
		}
	};

	/// <summary>
	/// Holds three plane pairs, one per axis, created in the constructor so none is null.
	/// </summary>
	public class ClippingBox
	{
		public TwoPlanes[] planes;
		public ClippingBox()
		{
			planes = new TwoPlanes[3];
			planes[0] = new TwoPlanes();
			planes[1] = new TwoPlanes();
			planes[2] = new TwoPlanes();
		}
		/// <summary>
		/// Clones each pair, so changing the copy never affects the original's planes.
		/// </summary>
		public ClippingBox Clone()
		{
			var cb = new ClippingBox();
			for (int i = 0; i < cb.planes.Length; i++)
				cb.planes[i] = planes[i].Clone();
			return cb;
		}
	};
}
