/*
 * Turns a list of Unity colliders into an array of PhyBepuDesc shape descriptions placed in world
 * space, so a BEPU physics scene can be built from Unity scene geometry. Each collider is tested
 * by type in turn (box, sphere, capsule, mesh, terrain), and types not matched produce no entry.
 * With isMoveCollision set, sphere, capsule and mesh colliders log an error and throw, so box and
 * terrain are the only shapes accepted. Mesh colliders without a shared mesh and terrain colliders
 * without terrain data are skipped silently.
 */
using UnityEngine;
using System.Collections.Generic;
using BEPUphysics.Entities;
using BEPUutilities;
using System.Linq;
using System.Collections.Concurrent;
using Vector3 = BEPUutilities.Vector3;
using Quaternion = BEPUutilities.Quaternion;
//为MonoBehaviour的物理属性提供BEPUutilities.Vector3转换
namespace Common.Game.Physics
{
    public static class PhyBepuUnityUtils
    {
        /// <summary>
        /// descList is always assigned when no exception is thrown; its order follows the input
        /// list, minus skipped colliders, and an empty input gives an empty array.
        /// </summary>
        public static void UnityCollidersToBepuDescList(List<Collider> colliders, out PhyBepuDesc[] descList, bool isMoveCollision)
        {
            List<PhyBepuDesc> descs = new List<PhyBepuDesc>();
            foreach(var collider in colliders)
            {
                var t = collider.gameObject.transform;
                if (collider is BoxCollider)
                {
                    var box = (BoxCollider)collider;

                    var boxSize = box.size;
                    var scale = t.lossyScale;
                    // The local center offset is scaled per axis by lossyScale; for example,
                    // center (0,1,0) with scale (2,3,2) gives (0,3,0) before rotation.
                    var boxCenter = new Vector3(box.center.x * scale.x, box.center.y * scale.y, box.center.z * scale.z);
                    //Used unity scale to fit box scale.

                    var q = new Quaternion(t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w);
                    // Rotating the scaled offset by the transform's world rotation lets it be
                    // added straight to the world position; without this, rotated boxes would have
                    // their center shifted along the wrong axis.
                    Quaternion.Transform(ref boxCenter, ref q, out boxCenter);//rotate boxCenter by rotate quaternion;
                    var adjustCenter = new Vector3(t.position.x + boxCenter.X, t.position.y + boxCenter.Y, t.position.z + boxCenter.Z);//转为世界坐标；

                    // Extents are the full box size times scale; for example, size (1,2,1) at
                    // scale (2,2,2) gives width 2, height 4 and length 2.
                    var desc = new PhyBepuDesc
                    {
                        type = BepuEntityType.Box,
                        width = scale.x * boxSize.x, height = scale.y * boxSize.y, length = scale.z * boxSize.z,
                        position = adjustCenter,
                        orientation = q,
                    };
                    descs.Add(desc);
                }
                else if (collider is SphereCollider)
                {
                    if (isMoveCollision) {
                        UnityEngine.Debug.LogError("Sphere collider is not supported in move physics! Use Box or Terrain!", collider.gameObject);
                        throw new System.Exception("Sphere collider is not supported in move physics! Use Box or Terrain!");
                    }
                    var sphere = (SphereCollider)collider;
                    var r = sphere.radius;
                    var scale = t.lossyScale;
                    PhyBepuDesc desc;
                    // Only scale.x scales the radius, and the transform position is used as-is, so
                    // the collider's own center offset and any y or z scaling are ignored; this is
                    // the only branch that sets mass.
                    desc = new PhyBepuDesc { type = BepuEntityType.Sphere, radius = scale.x * r, position = new Vector3(t.position.x, t.position.y, t.position.z), orientation = new Quaternion(t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w), mass = 1 };
                    
                    descs.Add(desc);
                }
                else if (collider is CapsuleCollider)
                {
                    if (isMoveCollision) {
                        UnityEngine.Debug.LogError("Capsule collider is not supported in move physics! Use Box or Terrain!", collider.gameObject);
                        throw new System.Exception("Capsule collider is not supported in move physics! Use Box or Terrain!");
                    }
                    var capsule = (CapsuleCollider)collider;
                    var height = capsule.height;
                    var radius = capsule.radius;
                    var scale = t.lossyScale;
                    
                    // As with spheres, the capsule's center offset is ignored; length scales by
                    // scale.y and radius by scale.x.
                    var desc = new PhyBepuDesc { type = BepuEntityType.Capsule, length = scale.y * height, radius = scale.x * radius, position = new Vector3(t.position.x, t.position.y, t.position.z), orientation = new Quaternion(t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w)
                    };
                    descs.Add(desc);
                }
                else if (collider is MeshCollider)
                {
                    if (isMoveCollision) {
                        UnityEngine.Debug.LogError("Mesh collider is not supported in move physics! Use Box or Terrain!", collider.gameObject);
                        throw new System.Exception("Mesh collider is not supported in move physics! Use Box or Terrain!");
                    }
                    var mesh = (MeshCollider)collider;
                    if (mesh.sharedMesh == null)
                    {
                        continue;
                    }
                    var scale = t.lossyScale;
                    // Vertices stay in mesh-local space; world scale, position and orientation
                    // travel separately in the description.
                    var desc = new PhyBepuDesc
                    {
                        type = BepuEntityType.Mesh,
                        scale = new BEPUutilities.Vector3(t.lossyScale.x, t.lossyScale.y, t.lossyScale.z),
                        position = new Vector3(t.position.x, t.position.y, t.position.z),
                        orientation = new Quaternion(t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w),
                        meshVertices = new Vector3[mesh.sharedMesh.vertexCount],
                        meshTriangles = new int[mesh.sharedMesh.triangles.Count()],
                    };
                    var vs = mesh.sharedMesh.vertices;
                    for (int i = 0; i < mesh.sharedMesh.vertexCount; i++)
                    {
                        var v = vs[i];
                        desc.meshVertices[i] = new Vector3(v.x, v.y, v.z);
                    }
                    // Triangle indices are copied one by one into meshTriangles in their original
                    // order, three per triangle.
                    for (int i = 0; i < mesh.sharedMesh.triangles.Count(); i++)
                    {
                        desc.meshTriangles[i] = mesh.sharedMesh.triangles[i];
                    }
                    descs.Add(desc);
                }
                else if (collider is TerrainCollider)
                {
                    var terrain = (TerrainCollider)collider;
                    if (terrain.terrainData == null)
                    {
                        continue;
                    }
                    var scale = t.lossyScale;

                    // 生成地形数据;
                    int heightMapWidth = terrain.terrainData.heightmapWidth / 4;
                    int heightMapHeight = terrain.terrainData.heightmapHeight / 4;
                    // Grid spacing is the terrain size divided by the reduced sample count; for
                    // example, 1000 units over 128 cells gives 7.8125 per cell, stored as the x
                    // and z scale.
                    float gridWidth = terrain.terrainData.size.x / heightMapWidth;
                    float gridHeight = terrain.terrainData.size.z / heightMapHeight;

                    var desc = new PhyBepuDesc
                    {
                        type = BepuEntityType.Terrain,
                        scale = new Vector3(gridWidth, 1, gridHeight),
                        position = new Vector3(t.position.x, t.position.y, t.position.z),
                        orientation = new Quaternion(t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w),
                        heights = new float[heightMapWidth, heightMapHeight],
                    };

                    // GetHeights returns normalized heights in the range 0 to 1, indexed [row,
                    // column] with z as the row and x as the column, which is why the lookup below
                    // reads terrainHeights[hz, gx].
                    float[,] terrainHeights = terrain.terrainData.GetHeights(0, 0, terrain.terrainData.heightmapWidth, terrain.terrainData.heightmapHeight);
                    for (int i = 0; i < heightMapWidth; ++i)
                    {
                        for (int j = 0; j < heightMapHeight; ++j)
                        {
                            float height = 0;
                            float count = 0;
                            // For each reduced cell the loops average a 3 by 3 block starting at
                            // i*4 and j*4, since the upper bounds are exclusive; samples past the
                            // heightmap edge are skipped by the bound checks.
                            for (int gx = i * 4; gx < i * 4 + 3; ++gx)
                            {
                                if (gx >= terrain.terrainData.heightmapWidth)
                                    continue;
                                for (int hz = j * 4; hz < j * 4 + 3; ++hz)
                                {
                                    if (hz >= terrain.terrainData.heightmapHeight)
                                        continue;
                                    height += terrainHeights[hz, gx];
                                    ++count;
                                }
                            }
                            // The normalized average is multiplied by the terrain's height to give
                            // world units; for example, nine samples summing 4.5 average 0.5, and
                            // at size.y 600 that stores 300.
                            desc.heights[i, j] = height / count * terrain.terrainData.size.y;
                        }
                    }

                    descs.Add(desc);
                }
            }
            // Results are collected in a list first because skipped colliders make the final count
            // unknown in advance.
            descList = descs.ToArray();
        }
    }
}
