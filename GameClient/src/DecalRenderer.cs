/*
 * Places small textured squares at hit points on surfaces, choosing a random frame from a
 * five-frame texture strip for each surface key. The constructor builds one shared quad mesh. For
 * each of five keys, it also builds five materials that use the same shader and texture but show a
 * different fifth of it. AddDecal looks up the materials by key and takes the renderer at the
 * current slot of a fixed 256-slot ring. It creates that slot's GameObject on first use and reuses
 * it afterwards, so at most 256 decals exist and the oldest is moved once the ring wraps.
 */
using UnityEngine;
using System.Collections.Generic;

public class DecalRenderer {
    public float bloodInitialSpeed = 10.0f;
    public float bloodSpread = 0.02f;
    public float initialBloodSpread = 0.2f;

    /// <summary>
    /// A single quad shared by every decal's MeshFilter, built once in the constructor.
    /// </summary>
    private Mesh mesh;

    /// <summary>
    /// Ring size and its wrap mask: the mask works only because 256 is a power of two and the mask
    /// is one less, so changing one of these requires changing the other.
    /// </summary>
    private const int maxDecalCount = 256;
    private const int maxDecalCountMask = 255;
    private int lastDecal = 0;

    /// <summary>
    /// Maps each surface key to its five frame materials; AddDecal's material argument must match a
    /// key exactly, because the default dictionary comparison is case-sensitive.
    /// </summary>
    private Dictionary<string, Material[]> materials = new Dictionary<string, Material[]>();
    /// <summary>
    /// Ring of decal renderers indexed by lastDecal; each slot stays null until it is first used.
    /// </summary>
    private MeshRenderer[] renderers = new MeshRenderer[maxDecalCount];

    public DecalRenderer() {
        // A 0.1 by 0.1 square in the local XY plane, centred on the origin, so local +Z is the
        // facing direction that AddDecal aligns with the surface normal.
        Vector3[] vertices = new Vector3[] {
            new Vector3(-0.05f, -0.05f, 0f),
            new Vector3(0.05f, -0.05f, 0f),
            new Vector3(-0.05f, 0.05f, 0f),
            new Vector3(0.05f, 0.05f, 0f)
        };

        // u follows local y and v runs opposite to local x, so the texture sits a quarter turn
        // round on the quad; AddDecal's random spin then sets the final orientation anyway.
        Vector2[] uv = new Vector2[] {
            new Vector2(0f, 1f),
            new Vector2(0f, 0f),
            new Vector2(1f, 1f),
            new Vector2(1f, 0f)
        };

        int[] indices = new int[] {
            0, 1, 3,
            3, 2, 0
        };

        mesh = new Mesh();
        mesh.vertices = vertices;
        mesh.uv = uv;
        mesh.triangles = indices;

        // Every material uses this shader, and each surface uses one texture, so the materials
        // differ only in texture offset.
        Shader decalShader = Shader.Find("Custom/Decal");
        Texture2D concreteDecal = Resources.Load<Texture2D>("Textures/concrete_hit_decal");
        Texture2D woodDecal = Resources.Load<Texture2D>("Textures/wood_hit_decal");
        Texture2D glassDecal = Resources.Load<Texture2D>("Textures/glass_hit_decal");
        Texture2D metalDecal = Resources.Load<Texture2D>("Textures/metal_hit_decal");
        Texture2D meatDecal = Resources.Load<Texture2D>("Textures/meat_hit_decal");

        // Each material shows one fifth of the texture width: a u scale of 0.2 with offsets 0.0 to
        // 0.8 selects columns 0 to 4. For example, offset 0.4 shows u from 0.4 to 0.6. The same
        // layout repeats for every key below.
        materials.Add("Concrete",
                      new Material[] {
                         new Material(decalShader) { mainTexture = concreteDecal, mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.0f, 0f) },
                         new Material(decalShader) { mainTexture = concreteDecal, mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.2f, 0f) },
                         new Material(decalShader) { mainTexture = concreteDecal, mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.4f, 0f) },
                         new Material(decalShader) { mainTexture = concreteDecal, mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.6f, 0f) },
                         new Material(decalShader) { mainTexture = concreteDecal, mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.8f, 0f) }
                      }
        );

        materials.Add("Wood",
                      new Material[] {
                         new Material(decalShader) { mainTexture = woodDecal,     mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.0f, 0f) },
                         new Material(decalShader) { mainTexture = woodDecal,     mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.2f, 0f) },
                         new Material(decalShader) { mainTexture = woodDecal,     mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.4f, 0f) },
                         new Material(decalShader) { mainTexture = woodDecal,     mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.6f, 0f) },
                         new Material(decalShader) { mainTexture = woodDecal,     mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.8f, 0f) }
                      }
        );

        materials.Add("Glass",
                      new Material[] {
                         new Material(decalShader) { mainTexture = glassDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.0f, 0f) },
                         new Material(decalShader) { mainTexture = glassDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.2f, 0f) },
                         new Material(decalShader) { mainTexture = glassDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.4f, 0f) },
                         new Material(decalShader) { mainTexture = glassDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.6f, 0f) },
                         new Material(decalShader) { mainTexture = glassDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.8f, 0f) }
                      }
        );

        materials.Add("Metal",
                      new Material[] {
                         new Material(decalShader) { mainTexture = metalDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.0f, 0f) },
                         new Material(decalShader) { mainTexture = metalDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.2f, 0f) },
                         new Material(decalShader) { mainTexture = metalDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.4f, 0f) },
                         new Material(decalShader) { mainTexture = metalDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.6f, 0f) },
                         new Material(decalShader) { mainTexture = metalDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.8f, 0f) }
                      }
        );

        materials.Add("Meat",
                      new Material[] {
                         new Material(decalShader) { mainTexture = meatDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.0f, 0f) },
                         new Material(decalShader) { mainTexture = meatDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.2f, 0f) },
                         new Material(decalShader) { mainTexture = meatDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.4f, 0f) },
                         new Material(decalShader) { mainTexture = meatDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.6f, 0f) },
                         new Material(decalShader) { mainTexture = meatDecal,    mainTextureScale = new Vector2(0.2f, 1f), mainTextureOffset = new Vector2(0.8f, 0f) }
                      }
        );
    }

    public void AddDecal(Vector3 point, Vector3 normal, string material){
        Material[] materialArray;
        // Unknown keys are ignored: no decal is placed and lastDecal stays where it is.
        if (materials.TryGetValue(material, out materialArray)){
            MeshRenderer renderer = renderers[lastDecal];
            // Unity's bool conversion treats both an empty slot and the renderer of a destroyed
            // GameObject as false, so either case builds a fresh decal object.
            if (!renderer){
                GameObject decal = new GameObject("Decal");

                renderer = decal.AddComponent<MeshRenderer>();
                decal.AddComponent<MeshFilter>().mesh = mesh;

                // The integer Random.Range excludes its upper bound, which gives an index from 0
                // to 4.
                renderer.material = materialArray[Random.Range(0, materialArray.Length)];
                renderers[lastDecal] = renderer;
            } else {
                // A reused slot keeps its object and mesh and only gets a new random frame and,
                // below, a new pose, which relocates the oldest decal after the ring has wrapped.
                renderer.material = materialArray[Random.Range(0, materialArray.Length)];
            }

            Transform trans = renderer.transform;
            trans.position = point;
            // LookRotation points the quad's local +Z along the normal, so the square lies flat on
            // the surface; the AngleAxis about that same normal, applied afterwards, spins it
            // randomly within that plane.
            trans.rotation = Quaternion.AngleAxis(Random.value * 360f, normal) * Quaternion.LookRotation(normal);

            // Wraps the slot index, so after slot 255, (255 + 1) & 255 gives 0.
            lastDecal = (lastDecal + 1) & maxDecalCountMask;
        }
    }

    
}
