/*
 * Draws a blood border around the screen whose strength follows the local avatar's missing health.
 * Update sets a target from the health table and eases toward it, and OnPostRender passes the
 * result to the shader.
 */
using UnityEngine;
using Common.Game;

namespace GameClient.Player.HUD
{
	public class BleedEffect : MonoBehaviour
	{
		private float targetBloodAmount;
		private float currentBloodAmount;
		[Range(0.01f, 1)]
		public float bloodThreshold = 0.2f;
		[Range(0, 1)]
		public float bloodRoundness = 0.4f;

		private Material material;
		private Mesh mesh;

		void Awake()
		{
			if (material)
				return;

			// The outer corners at ±1 and inner ones at ±0.9 form a ring of eight triangles; the
			// identity matrix places them directly in screen space.
			Vector3[] vertices = new Vector3[]
			{
				new Vector3(-1, -1),
				new Vector3(+1, -1),
				new Vector3(-1, +1),
				new Vector3(+1, +1),
				new Vector3(-.9f, -.9f),
				new Vector3(+.9f, -.9f),
				new Vector3(-.9f, +.9f),
				new Vector3(+.9f, +.9f),
			};
			int[] triangles = new int[]
			{
				0, 4, 1, 4, 5, 1,
				2, 3, 6, 6, 3, 7,
				0, 2, 4, 4, 2, 6,
				1, 5, 3, 5, 7, 3,
			};
			mesh = new Mesh { vertices = vertices, triangles = triangles };

			Shader shader = Shader.Find("Hidden/Blood");
			material = new Material(shader);
		}

		void Update()
		{
			GameStateTables tables = GameMatch.instance.gamestate.tables;
			ulong uid = GameMatch.instance.localAvatarID;
            if (!tables.health.Exists(uid))
            {
                targetBloodAmount = 0f;
                return;
            }
			Health health = tables.health.GetCopy(uid);
			// With hp 30 of maxHp 100, the target is 0.7.
			targetBloodAmount = Mathf.Clamp01(1 - (float)health.hp / health.maxHp);
			float speed = 10;
			currentBloodAmount = Mathf.Lerp(currentBloodAmount, targetBloodAmount, Time.deltaTime * speed);
		}

		void OnPostRender()
		{
			// The packed values are aspect ratio, inverse threshold, roundness and amount; the
			// default threshold of 0.2 gives 5.
			material.SetVector("_Params", new Vector4((float)Screen.width / Screen.height, 1f / bloodThreshold, bloodRoundness, currentBloodAmount));
			material.SetPass(0);
			Graphics.DrawMeshNow(mesh, Matrix4x4.identity);
		}
	}
}
