/* Stand-in for the StreamVIM native plug-in (the viewer's scene streaming and rendering engine, a renderer that is
   not rebuilt): the 27 entry points SceneBuilder2 declares (vim3dengine/Runtime/SceneBuilder2.cs). The data the C#
   side asks for is read from the project's files into the buffers it passes; colliders answer ray, nearest-point and
   mesh queries from their geometry; DXT requests are answered as by a renderer without DXT; nothing is drawn.
   Built with gcc by StreamVIM.csproj.

   The arguments are pinned boxed structs of managed arrays (SceneBuilder2.cs: LoadLodArgs, Collider_New_Args, ...):
   a field is a reference to a Mono array. Arrays handed back (the cycle buffer's LOD and texture buffers) are made
   with the Mono runtime's embedding API, found in the running process.

   Blob layouts (as the managed fallbacks of SceneBuilder2 read them):
   - LOD: vertices (3 floats each), colours (3 bytes), uv1 (2 floats), uv2 (2 floats), normals (3 floats),
     tangents (4 floats), each present as its array is, then each surface's indices (uint16), then lights (4 bytes).
   - collider: vertices (3 floats each), then each surface's indices (uint16).
   - BVH nodes: 16 bytes each (int32, 6 x uint16), QuantizedBvh.Node as it lies in memory. */

#define _GNU_SOURCE
#include <dlfcn.h>
#include <float.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

/* ---- the Mono runtime (the host process) ---- */

typedef void MonoObject;
typedef void MonoArray;
typedef void MonoClass;
typedef void MonoDomain;

static MonoDomain *(*p_domain_get)(void);
static MonoArray *(*p_array_new)(MonoDomain *, MonoClass *, uintptr_t);
static MonoClass *(*p_object_get_class)(MonoObject *);
static MonoClass *(*p_class_get_element_class)(MonoClass *);
static uintptr_t (*p_array_length)(MonoArray *);
static char *(*p_array_addr_with_size)(MonoArray *, int, uintptr_t);
static void (*p_wbarrier_generic_store)(void *, MonoObject *);

static int mono_api(void)
{
	if (p_array_new)
		return 1;
	p_domain_get = dlsym(RTLD_DEFAULT, "mono_domain_get");
	p_object_get_class = dlsym(RTLD_DEFAULT, "mono_object_get_class");
	p_class_get_element_class = dlsym(RTLD_DEFAULT, "mono_class_get_element_class");
	p_array_length = dlsym(RTLD_DEFAULT, "mono_array_length");
	p_array_addr_with_size = dlsym(RTLD_DEFAULT, "mono_array_addr_with_size");
	p_wbarrier_generic_store = dlsym(RTLD_DEFAULT, "mono_gc_wbarrier_generic_store");
	p_array_new = dlsym(RTLD_DEFAULT, "mono_array_new");
	return p_domain_get && p_object_get_class && p_class_get_element_class && p_array_length
		&& p_array_addr_with_size && p_wbarrier_generic_store && p_array_new;
}

/* a struct field that holds an array reference */
#define FIELD(args, i) (((MonoArray **)(args))[i])

static uintptr_t alen(MonoArray *a)
{
	return a ? p_array_length(a) : 0;
}

static void *adata(MonoArray *a)
{
	return a ? (void *)p_array_addr_with_size(a, 1, 0) : NULL;
}

static MonoArray *anew(MonoClass *elem, uintptr_t n)
{
	return p_array_new(p_domain_get(), elem, n);
}

static void astore(MonoArray **slot, MonoArray *value)
{
	p_wbarrier_generic_store(slot, value);
}

/* reads len bytes at offset of the file (a FileStream's descriptor) */
static int read_at(intptr_t fd, int64_t offset, void *buf, int64_t len)
{
	char *p = buf;
	while (len > 0) {
		ssize_t n = pread((int)fd, p, (size_t)len, (off_t)offset);
		if (n <= 0)
			return 0;
		p += n;
		offset += n;
		len -= n;
	}
	return 1;
}

int SceneBuilder_PtrSize(void)
{
	return (int)sizeof(void *);
}

/* SceneBuilder2.SupportedTextureFormat: -1 unknown, 0 default (uncompressed), 1 PVRTC, 2 DXT */
int SceneBuilder_GetSupportedTextureFormat(void)
{
	return 0;
}

/* the process's virtual memory size, in bytes */
uint64_t SceneBuilder_GetTaskVM(void)
{
	unsigned long pages = 0;
	FILE *f = fopen("/proc/self/statm", "r");
	if (f) {
		if (fscanf(f, "%lu", &pages) != 1)
			pages = 0;
		fclose(f);
	}
	return (uint64_t)pages * (uint64_t)sysconf(_SC_PAGESIZE);
}

/* ---- the cycle buffer: the LOD and texture buffers, within the size given at Init ---- */

/* CycleBuf_InitArgs: buffer, byteArray, vector2Array, vector3Array, vector4Array, color32Array, intArray, int2Array */
static MonoClass *cls_byte, *cls_vector2, *cls_vector3, *cls_vector4, *cls_color32, *cls_int, *cls_intarray;
static int64_t cycle_size, cycle_used;

static MonoClass *elem_class(MonoArray *a)
{
	return a ? p_class_get_element_class(p_object_get_class(a)) : NULL;
}

void SceneBuilder_CycleBuf_Init(void *args)
{
	if (!mono_api())
		return;
	cycle_size = (int64_t)alen(FIELD(args, 0));
	cycle_used = 0;
	cls_byte = elem_class(FIELD(args, 1));
	cls_vector2 = elem_class(FIELD(args, 2));
	cls_vector3 = elem_class(FIELD(args, 3));
	cls_vector4 = elem_class(FIELD(args, 4));
	cls_color32 = elem_class(FIELD(args, 5));
	cls_int = elem_class(FIELD(args, 6));
	cls_intarray = elem_class(FIELD(args, 7));
}

void SceneBuilder_CycleBuf_Reset(void)
{
	cycle_used = 0;
}

static int cycle_take(int64_t bytes)
{
	if (cycle_size == 0 || cycle_used + bytes > cycle_size)
		return 0;
	cycle_used += bytes;
	return 1;
}

static void cycle_give(int64_t bytes)
{
	cycle_used -= bytes;
	if (cycle_used < 0)
		cycle_used = 0;
}

/* LodDef.exist: which vertex attributes a LOD has */
enum { EXIST_NORMALS = 1, EXIST_TANGENTS = 2, EXIST_COLORS = 4, EXIST_UV1 = 8, EXIST_UV2 = 16, EXIST_LIGHTS = 32 };

/* LoadLodArgs: buf, vertices, colors, uvs1, uvs2, normals, tangents, lights, surfaces */
enum { L_BUF, L_VERTICES, L_COLORS, L_UVS1, L_UVS2, L_NORMALS, L_TANGENTS, L_LIGHTS, L_SURFACES };

static int64_t lod_bytes(void *result)
{
	static const int sizes[] = { 1, 12, 4, 8, 8, 12, 16, 4 };
	int64_t bytes = 0;
	for (int i = L_VERTICES; i <= L_LIGHTS; i++)
		bytes += (int64_t)alen(FIELD(result, i)) * sizes[i];
	MonoArray *surfaces = FIELD(result, L_SURFACES);
	MonoArray **s = adata(surfaces);
	for (uintptr_t i = 0; i < alen(surfaces); i++)
		bytes += (int64_t)alen(s[i]) * 4;
	return bytes;
}

/* CycleBuf_AllocLodArgs { int verticesCount; int exist; int[] surfaces } -> the arrays of a LOD in result */
int SceneBuilder_CycleBuf_AllocLodBuf(void *args, void *result)
{
	if (!cls_vector3)
		return 0;
	int n = ((int32_t *)args)[0];
	int exist = ((int32_t *)args)[1];
	MonoArray *counts = *(MonoArray **)((char *)args + 8);
	int nsurf = (int)alen(counts);
	int32_t *count = adata(counts);
	int64_t bytes = 12LL * n;
	if (exist & EXIST_COLORS) bytes += 4LL * n;
	if (exist & EXIST_UV1) bytes += 8LL * n;
	if (exist & EXIST_UV2) bytes += 8LL * n;
	if (exist & EXIST_NORMALS) bytes += 12LL * n;
	if (exist & EXIST_TANGENTS) bytes += 16LL * n;
	if (exist & EXIST_LIGHTS) bytes += 4LL * n;
	for (int i = 0; i < nsurf; i++)
		bytes += 4LL * count[i];
	if (!cycle_take(bytes))
		return 0;
	MonoArray **f = (MonoArray **)result;
	astore(&f[L_VERTICES], anew(cls_vector3, n));
	if (exist & EXIST_COLORS) astore(&f[L_COLORS], anew(cls_color32, n));
	if (exist & EXIST_UV1) astore(&f[L_UVS1], anew(cls_vector2, n));
	if (exist & EXIST_UV2) astore(&f[L_UVS2], anew(cls_vector2, n));
	if (exist & EXIST_NORMALS) astore(&f[L_NORMALS], anew(cls_vector3, n));
	if (exist & EXIST_TANGENTS) astore(&f[L_TANGENTS], anew(cls_vector4, n));
	if (exist & EXIST_LIGHTS) astore(&f[L_LIGHTS], anew(cls_color32, n));
	astore(&f[L_SURFACES], anew(cls_intarray, nsurf));
	MonoArray **s = adata(f[L_SURFACES]);
	count = adata(counts);
	for (int i = 0; i < nsurf; i++)
		astore(&s[i], anew(cls_int, count[i]));
	return 1;
}

void SceneBuilder_CycleBuf_FreeLodBuf(void *result)
{
	cycle_give(lod_bytes(result));
}

/* LoadTextureArgs { byte[] buf } <- a buffer of size bytes */
int SceneBuilder_CycleBuf_AllocTextureBuf(int size, void *args)
{
	if (!cls_byte || size < 0 || !cycle_take(size))
		return 0;
	astore(&FIELD(args, 0), anew(cls_byte, (uintptr_t)size));
	return 1;
}

void SceneBuilder_CycleBuf_FreeTextureBuf(void *args)
{
	cycle_give((int64_t)alen(FIELD(args, 0)));
}

/* ---- reading blobs into the buffers passed ---- */

static const unsigned char *take(const unsigned char **p, const unsigned char *end, int64_t bytes)
{
	const unsigned char *q = *p;
	if (bytes < 0 || end - q < bytes)
		return NULL;
	*p = q + bytes;
	return q;
}

/* LoadLodArgs: buf (scratch, at least lenght), then the arrays AllocLodBuf made */
int SceneBuilder_LoadLod(intptr_t fd, int64_t offset, int lenght, void *args)
{
	if (!mono_api() || lenght < 0)
		return 0;
	MonoArray *buf = FIELD(args, L_BUF);
	unsigned char *data;
	unsigned char *own = NULL;
	if ((int64_t)alen(buf) >= lenght)
		data = adata(buf);
	else
		data = own = malloc(lenght > 0 ? lenght : 1);
	int ok = read_at(fd, offset, data, lenght);
	const unsigned char *p = data, *end = data + (ok ? lenght : 0);
	static const int sizes[] = { 0, 12, 3, 8, 8, 12, 16 };
	for (int i = L_VERTICES; ok && i <= L_TANGENTS; i++) {
		MonoArray *a = FIELD(args, i);
		uintptr_t n = alen(a);
		const unsigned char *src = take(&p, end, (int64_t)n * sizes[i]);
		if (!src) {
			ok = 0;
			break;
		}
		if (i == L_COLORS) {
			unsigned char *c = adata(a);
			for (uintptr_t k = 0; k < n; k++) {
				c[4 * k] = src[3 * k];
				c[4 * k + 1] = src[3 * k + 1];
				c[4 * k + 2] = src[3 * k + 2];
				c[4 * k + 3] = 255;
			}
		} else if (n) {
			memcpy(adata(a), src, n * sizes[i]);
		}
	}
	MonoArray *surfaces = FIELD(args, L_SURFACES);
	for (uintptr_t i = 0; ok && i < alen(surfaces); i++) {
		MonoArray *tri = ((MonoArray **)adata(surfaces))[i];
		uintptr_t n = alen(tri);
		const unsigned char *src = take(&p, end, (int64_t)n * 2);
		if (!src) {
			ok = 0;
			break;
		}
		int32_t *t = adata(tri);
		for (uintptr_t k = 0; k < n; k++)
			t[k] = src[2 * k] | (src[2 * k + 1] << 8);
	}
	MonoArray *lights = FIELD(args, L_LIGHTS);
	if (ok && alen(lights)) {
		const unsigned char *src = take(&p, end, (int64_t)alen(lights) * 4);
		if (src)
			memcpy(adata(lights), src, alen(lights) * 4);
		else
			ok = 0;
	}
	free(own);
	return ok;
}

/* LoadTextureArgs { byte[] buf }: the texture's file bytes */
int SceneBuilder_LoadTexture(intptr_t fd, int64_t offset, int lenght, void *args)
{
	if (!mono_api())
		return 0;
	MonoArray *buf = FIELD(args, 0);
	if (lenght < 0 || (int64_t)alen(buf) < lenght)
		return 0;
	return read_at(fd, offset, adata(buf), lenght);
}

/* LoadBvhNodesArgs { QuantizedBvh.Node[] nodes }: the nodes that follow the tree's header */
int SceneBuilder_LoadBvhNodes(intptr_t fd, int64_t offset, int lenght, void *args)
{
	if (!mono_api())
		return 0;
	MonoArray *nodes = FIELD(args, 0);
	int64_t bytes = (int64_t)alen(nodes) * 16;
	if (bytes > lenght) /* the last node is the walk's end marker, not stored */
		bytes = ((int64_t)lenght / 16) * 16;
	if (bytes < ((int64_t)alen(nodes) - 1) * 16)
		return 0;
	return read_at(fd, offset, adata(nodes), bytes);
}

/* ---- DXT: this renderer has no compressed textures; each request is answered with an error ---- */

enum { ANSWER_EMPTY = 0, ANSWER_OK = 1, ANSWER_WAIT = 2 };
enum { DXT_NOT_SUPPORTED = 1 };

static int *dxt_queue;
static int dxt_count, dxt_cap;

void SceneBuilder_RequestDXTTexture(int indx, void *args)
{
	(void)args;
	if (dxt_count == dxt_cap) {
		dxt_cap = dxt_cap ? dxt_cap * 2 : 16;
		dxt_queue = realloc(dxt_queue, dxt_cap * sizeof(int));
	}
	dxt_queue[dxt_count++] = indx;
}

int SceneBuilder_GetAnsferDXTTexture(int *indx, void **native, int *errorCode)
{
	if (dxt_count == 0)
		return ANSWER_EMPTY;
	*indx = dxt_queue[0];
	memmove(dxt_queue, dxt_queue + 1, (--dxt_count) * sizeof(int));
	*native = NULL;
	*errorCode = DXT_NOT_SUPPORTED;
	return ANSWER_OK;
}

void SceneBuilder_CancelDXTTextures(void)
{
	dxt_count = 0;
}

/* no native texture is ever made */
void SceneBuilder_DeleteTexture(void *native)
{
	(void)native;
}

/* ---- the file map: a blob mapped in memory, colliders reading their data from it ---- */

static void *map_base;
static size_t map_len;

void *SceneBuilder_FileMap_Map(intptr_t fd, int64_t offset, int64_t lenght, uint32_t *baseOffset)
{
	long page = sysconf(_SC_PAGESIZE);
	int64_t start = offset - offset % page;
	size_t len = (size_t)(lenght + (offset - start));
	void *p = mmap(NULL, len, PROT_READ, MAP_SHARED, (int)fd, (off_t)start);
	if (p == MAP_FAILED)
		return NULL;
	if (map_base)
		munmap(map_base, map_len);
	map_base = p;
	map_len = len;
	*baseOffset = (uint32_t)(offset - start);
	return p;
}

void SceneBuilder_FileMap_UnMap(void)
{
	if (map_base)
		munmap(map_base, map_len);
	map_base = NULL;
	map_len = 0;
}

/* ---- colliders ---- */

typedef struct {
	float x, y, z;
} V3;

static V3 v3(const float *f) { V3 v = { f[0], f[1], f[2] }; return v; }
static V3 sub(V3 a, V3 b) { V3 v = { a.x - b.x, a.y - b.y, a.z - b.z }; return v; }
static V3 add(V3 a, V3 b) { V3 v = { a.x + b.x, a.y + b.y, a.z + b.z }; return v; }
static V3 mul(V3 a, float s) { V3 v = { a.x * s, a.y * s, a.z * s }; return v; }
static float dot(V3 a, V3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static V3 cross(V3 a, V3 b) { V3 v = { a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x }; return v; }
static void put(float *f, V3 v) { f[0] = v.x; f[1] = v.y; f[2] = v.z; }

typedef struct {
	int verticesCount;
	int indicesCount;
	int *surfaceCounts;
	int surfaces;
	const unsigned char *data; /* vertices then indices (the blob's layout) */
	unsigned char *own;        /* data read by LoadData (else data lies in the file map) */
	int hitTriangle;           /* the last Intersect's triangle (-1: none) */
} Collider;

void *SceneBuilder_Collider_New(int verticesCount, void *args)
{
	if (!mono_api())
		return NULL;
	MonoArray *counts = FIELD(args, 0);
	Collider *c = calloc(1, sizeof(Collider));
	c->verticesCount = verticesCount;
	c->surfaces = (int)alen(counts);
	c->surfaceCounts = calloc(c->surfaces + 1, sizeof(int));
	memcpy(c->surfaceCounts, adata(counts), c->surfaces * sizeof(int));
	for (int i = 0; i < c->surfaces; i++)
		c->indicesCount += c->surfaceCounts[i];
	c->hitTriangle = -1;
	return c;
}

static int64_t collider_bytes(Collider *c)
{
	return 12LL * c->verticesCount + 2LL * c->indicesCount;
}

void SceneBuilder_Collider_UnLoadData(void *obj)
{
	Collider *c = obj;
	if (!c)
		return;
	free(c->own);
	c->own = NULL;
	c->data = NULL;
	c->hitTriangle = -1;
}

void SceneBuilder_Collider_Delete(void *obj)
{
	Collider *c = obj;
	if (!c)
		return;
	SceneBuilder_Collider_UnLoadData(c);
	free(c->surfaceCounts);
	free(c);
}

/* data: the file map's base; the collider's blob span starts at offset */
void SceneBuilder_Collider_SetData(void *obj, void *data, uint32_t offset, int lenght)
{
	Collider *c = obj;
	if (!c)
		return;
	free(c->own);
	c->own = NULL;
	c->data = lenght >= collider_bytes(c) ? (const unsigned char *)data + offset : NULL;
}

int SceneBuilder_Collider_LoadData(void *obj, intptr_t fd, int64_t offset, int lenght)
{
	Collider *c = obj;
	if (!c || lenght < collider_bytes(c))
		return 0;
	unsigned char *buf = malloc(lenght > 0 ? lenght : 1);
	if (!read_at(fd, offset, buf, lenght)) {
		free(buf);
		return 0;
	}
	free(c->own);
	c->own = buf;
	c->data = buf;
	return 1;
}

static V3 vertex(Collider *c, int i)
{
	float f[3];
	memcpy(f, c->data + 12 * (size_t)i, 12);
	return v3(f);
}

static int index_at(Collider *c, int i)
{
	const unsigned char *p = c->data + 12 * (size_t)c->verticesCount + 2 * (size_t)i;
	return p[0] | (p[1] << 8);
}

/* triangle t's corners; 0 when an index is out of range */
static int triangle(Collider *c, int t, V3 *a, V3 *b, V3 *d)
{
	int i0 = index_at(c, 3 * t), i1 = index_at(c, 3 * t + 1), i2 = index_at(c, 3 * t + 2);
	if (i0 >= c->verticesCount || i1 >= c->verticesCount || i2 >= c->verticesCount)
		return 0;
	*a = vertex(c, i0);
	*b = vertex(c, i1);
	*d = vertex(c, i2);
	return 1;
}

/* Collider_IntersectNearest_Args { float[] floats }: the segment in 0-5; answers the distance from its start to the
   nearest hit (-1: none), the hit triangle's normal in 6-8 and whether it was hit from the back in 9 */
float SceneBuilder_Collider_Intersect(void *obj, void *args)
{
	Collider *c = obj;
	float *f = adata(FIELD(args, 0));
	if (!c || !c->data || !f)
		return -1.0f;
	V3 o = v3(f), e = v3(f + 3);
	V3 dir = sub(e, o);
	float len = sqrtf(dot(dir, dir));
	if (len <= 0)
		return -1.0f;
	dir = mul(dir, 1.0f / len);
	float best = FLT_MAX;
	int bestT = -1;
	V3 bestN = { 0, 0, 0 };
	int triangles = c->indicesCount / 3;
	for (int t = 0; t < triangles; t++) {
		V3 a, b, d;
		if (!triangle(c, t, &a, &b, &d))
			continue;
		/* Moeller-Trumbore, both faces */
		V3 e1 = sub(b, a), e2 = sub(d, a);
		V3 pv = cross(dir, e2);
		float det = dot(e1, pv);
		if (fabsf(det) < 1e-12f)
			continue;
		float inv = 1.0f / det;
		V3 tv = sub(o, a);
		float u = dot(tv, pv) * inv;
		if (u < 0 || u > 1)
			continue;
		V3 qv = cross(tv, e1);
		float v = dot(dir, qv) * inv;
		if (v < 0 || u + v > 1)
			continue;
		float dist = dot(e2, qv) * inv;
		if (dist > 0 && dist <= len && dist < best) {
			best = dist;
			bestT = t;
			bestN = cross(e1, e2);
		}
	}
	c->hitTriangle = bestT;
	if (bestT < 0)
		return -1.0f;
	float nl = sqrtf(dot(bestN, bestN));
	if (nl > 0)
		bestN = mul(bestN, 1.0f / nl);
	put(f + 6, bestN);
	f[9] = dot(bestN, dir) > 0 ? 1.0f : 0.0f;
	return best;
}

/* the last Intersect's triangle into floats 0-8 */
void SceneBuilder_Collider_GetIntersectTriangle(void *obj, void *args)
{
	Collider *c = obj;
	float *f = adata(FIELD(args, 0));
	V3 a = { 0, 0, 0 }, b = a, d = a;
	if (c && c->data && c->hitTriangle >= 0)
		triangle(c, c->hitTriangle, &a, &b, &d);
	if (f) {
		put(f, a);
		put(f + 3, b);
		put(f + 6, d);
	}
}

/* the point of triangle (a, b, c) nearest to p (Ericson, Real-Time Collision Detection 5.1.5) */
static V3 closest_on_triangle(V3 p, V3 a, V3 b, V3 c)
{
	V3 ab = sub(b, a), ac = sub(c, a), ap = sub(p, a);
	float d1 = dot(ab, ap), d2 = dot(ac, ap);
	if (d1 <= 0 && d2 <= 0) return a;
	V3 bp = sub(p, b);
	float d3 = dot(ab, bp), d4 = dot(ac, bp);
	if (d3 >= 0 && d4 <= d3) return b;
	float vc = d1 * d4 - d3 * d2;
	if (vc <= 0 && d1 >= 0 && d3 <= 0) return add(a, mul(ab, d1 / (d1 - d3)));
	V3 cp = sub(p, c);
	float d5 = dot(ab, cp), d6 = dot(ac, cp);
	if (d6 >= 0 && d5 <= d6) return c;
	float vb = d5 * d2 - d1 * d6;
	if (vb <= 0 && d2 >= 0 && d6 <= 0) return add(a, mul(ac, d2 / (d2 - d6)));
	float va = d3 * d6 - d5 * d4;
	if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
		return add(b, mul(sub(c, b), (d4 - d3) / ((d4 - d3) + (d5 - d6))));
	float denom = 1.0f / (va + vb + vc);
	return add(a, add(mul(ab, vb * denom), mul(ac, vc * denom)));
}

static float clamp01(float x) { return x < 0 ? 0 : (x > 1 ? 1 : x); }

/* the nearest points of segments p1-q1 and p2-q2 (Ericson 5.1.9) */
static void closest_segments(V3 p1, V3 q1, V3 p2, V3 q2, V3 *c1, V3 *c2)
{
	V3 d1 = sub(q1, p1), d2 = sub(q2, p2), r = sub(p1, p2);
	float a = dot(d1, d1), e = dot(d2, d2), f = dot(d2, r);
	float s, t;
	if (a <= 1e-12f && e <= 1e-12f) {
		s = t = 0;
	} else if (a <= 1e-12f) {
		s = 0;
		t = clamp01(f / e);
	} else {
		float c = dot(d1, r);
		if (e <= 1e-12f) {
			t = 0;
			s = clamp01(-c / a);
		} else {
			float b = dot(d1, d2), denom = a * e - b * b;
			s = denom != 0 ? clamp01((b * f - c * e) / denom) : 0;
			t = (b * s + f) / e;
			if (t < 0) {
				t = 0;
				s = clamp01(-c / a);
			} else if (t > 1) {
				t = 1;
				s = clamp01((b - c) / a);
			}
		}
	}
	*c1 = add(p1, mul(d1, s));
	*c2 = add(p2, mul(d2, t));
}

/* the segment p-q crosses the triangle: where */
static int segment_triangle(V3 p, V3 q, V3 a, V3 b, V3 c, V3 *hit)
{
	V3 e1 = sub(b, a), e2 = sub(c, a), dir = sub(q, p);
	V3 pv = cross(dir, e2);
	float det = dot(e1, pv);
	if (fabsf(det) < 1e-12f)
		return 0;
	float inv = 1.0f / det;
	V3 tv = sub(p, a);
	float u = dot(tv, pv) * inv;
	if (u < 0 || u > 1)
		return 0;
	V3 qv = cross(tv, e1);
	float v = dot(dir, qv) * inv;
	if (v < 0 || u + v > 1)
		return 0;
	float t = dot(e2, qv) * inv;
	if (t < 0 || t > 1)
		return 0;
	*hit = add(p, mul(dir, t));
	return 1;
}

/* floats: the segment in 0-5 and a radius in 6; answers whether the collider comes within the radius of the segment,
   with the collider's nearest point in 0-2 and the segment's in 3-5 */
int SceneBuilder_Collider_Nearest(void *obj, void *args)
{
	Collider *c = obj;
	float *f = adata(FIELD(args, 0));
	if (!c || !c->data || !f)
		return 0;
	V3 p = v3(f), q = v3(f + 3);
	float radius = f[6];
	float best = FLT_MAX;
	V3 bestOn = p, bestSeg = p;
	int triangles = c->indicesCount / 3;
	for (int t = 0; t < triangles; t++) {
		V3 a, b, d, on, seg, hit;
		if (!triangle(c, t, &a, &b, &d))
			continue;
		V3 cand[6][2];
		int n = 0;
		if (segment_triangle(p, q, a, b, d, &hit)) {
			cand[n][0] = hit;
			cand[n++][1] = hit;
		}
		cand[n][0] = closest_on_triangle(p, a, b, d);
		cand[n++][1] = p;
		cand[n][0] = closest_on_triangle(q, a, b, d);
		cand[n++][1] = q;
		V3 corners[3] = { a, b, d };
		for (int k = 0; k < 3; k++) {
			closest_segments(corners[k], corners[(k + 1) % 3], p, q, &on, &seg);
			cand[n][0] = on;
			cand[n++][1] = seg;
		}
		for (int k = 0; k < n; k++) {
			V3 dd = sub(cand[k][0], cand[k][1]);
			float d2 = dot(dd, dd);
			if (d2 < best) {
				best = d2;
				bestOn = cand[k][0];
				bestSeg = cand[k][1];
			}
		}
	}
	if (best > radius * radius)
		return 0;
	put(f, bestOn);
	put(f + 3, bestSeg);
	return 1;
}

/* Collider_GetMesh_Args { Vector3[] vertices; int[] surface }: the collider's vertices and indices */
int SceneBuilder_Collider_GetMesh(void *obj, void *args)
{
	Collider *c = obj;
	if (!c || !c->data || !mono_api())
		return 0;
	MonoArray *vertices = FIELD(args, 0), *indices = FIELD(args, 1);
	if ((int64_t)alen(vertices) < c->verticesCount || (int64_t)alen(indices) < c->indicesCount)
		return 0;
	memcpy(adata(vertices), c->data, 12 * (size_t)c->verticesCount);
	int32_t *ind = adata(indices);
	for (int i = 0; i < c->indicesCount; i++)
		ind[i] = index_at(c, i);
	return 1;
}
