/*
 * Converts arrays of PhyBepuDesc shape descriptions into BEPUphysics collidables, and stores those
 * descriptions in a compact binary form. Each descriptor carries a type tag, a position and an
 * orientation, plus fields used only by its type. GenerateBepuCollidables builds one shape per
 * type. WriteBepuDesc serializes the same fields, and the three Read methods decode them. The
 * writer and ReadBepuDescStream must stay field-for-field in the same order, because the format
 * has no field markers or version.
 */
using System.IO;
using System.Collections.Generic;

using BEPUphysics.BroadPhaseEntries;
using BEPUphysics.BroadPhaseEntries.MobileCollidables;
using BEPUphysics.CollisionShapes;
using BEPUphysics.CollisionShapes.ConvexShapes;
using BEPUut=BEPUutilities;

namespace Common.Game.Physics
{
	public static class PhyBepu
	{
		/// <summary>
		/// Builds collidables in input order; a type not covered by the switch adds nothing, so the
		/// returned list can be shorter than descList.
		/// </summary>
		public static List<Collidable> GenerateBepuCollidables(PhyBepuDesc[] descList)
		{
			List<Collidable> collidables = new List<Collidable>();
			foreach(PhyBepuDesc desc in descList)
			{
				BepuEntityType type = desc.type;
				switch(type)
				{
				case BepuEntityType.Box:
					{
						BEPUphysics.CollisionShapes.ConvexShapes.BoxShape boxShape = new BEPUphysics.CollisionShapes.ConvexShapes.BoxShape( desc.width, desc.height, desc.length );
						ConvexCollidable<BEPUphysics.CollisionShapes.ConvexShapes.BoxShape> boxCollidable = new ConvexCollidable<BEPUphysics.CollisionShapes.ConvexShapes.BoxShape>( boxShape );
						boxCollidable.WorldTransform = new BEPUut.RigidTransform( desc.position, desc.orientation );
						// InitBoxHull receives the collidable's world transform, so it runs only
						// after WorldTransform is assigned on the line above.
						boxShape.InitBoxHull( boxCollidable.WorldTransform, true );
						collidables.Add( boxCollidable );
					}
					break;
					
				case BepuEntityType.Sphere:
					{
						ConvexCollidable<BEPUphysics.CollisionShapes.ConvexShapes.SphereShape> sphereCollidable = new ConvexCollidable<BEPUphysics.CollisionShapes.ConvexShapes.SphereShape>( new BEPUphysics.CollisionShapes.ConvexShapes.SphereShape( desc.radius ) );
						sphereCollidable.WorldTransform = new BEPUut.RigidTransform( desc.position, desc.orientation );
						collidables.Add( sphereCollidable );
					}
					break;
					
				case BepuEntityType.Capsule:
					{
						// CapsuleShape takes length before radius, the same order the file stores
						// them in.
						ConvexCollidable<BEPUphysics.CollisionShapes.ConvexShapes.CapsuleShape> capsuleCollidable = new ConvexCollidable<BEPUphysics.CollisionShapes.ConvexShapes.CapsuleShape>( new BEPUphysics.CollisionShapes.ConvexShapes.CapsuleShape( desc.length, desc.radius ) );
						capsuleCollidable.WorldTransform = new BEPUut.RigidTransform( desc.position, desc.orientation );
						collidables.Add( capsuleCollidable );
					}
					break;
					
				case BepuEntityType.Mesh:
					{
						// Mesh and terrain use an AffineTransform so desc.scale is applied; the
						// convex shapes use a RigidTransform and ignore scale.
						BEPUut.AffineTransform xform = new BEPUut.AffineTransform( desc.scale, desc.orientation, desc.position );
						StaticMesh mesh = new StaticMesh( desc.meshVertices, desc.meshTriangles, xform );
						collidables.Add( mesh );
					}
					break;
					
				case BepuEntityType.Terrain:
					{
						BEPUut.AffineTransform xform = new BEPUut.AffineTransform( desc.scale, desc.orientation, desc.position );
						// desc.heights is indexed [y,x], the same layout the writer and reader
						// keep.
						Terrain terrain = new Terrain( new TerrainShape(desc.heights), xform  );
						collidables.Add( terrain );
					}
					break;
				}
			}

			return collidables;
		}
		
		/// <summary>
		/// File.Create replaces any existing file. The layout is an int count, then for each
		/// descriptor an int type, three floats of position, four floats of orientation (X,Y,Z,W)
		/// and the type's payload. BinaryWriter stores these little-endian, so a box record is
		/// 4+12+16+12 = 44 bytes and a sphere record is 36.
		/// </summary>
		public static void WriteBepuDesc( string fileName, PhyBepuDesc[] descList )
		{
			using( FileStream stream = File.Create( fileName ) )
			using( BinaryWriter writer = new BinaryWriter( stream ) )
			{
				writer.Write( descList.Length );
				foreach(PhyBepuDesc desc in descList)
				{
					writer.Write( (int) desc.type );
					writer.Write( desc.position.X );
					writer.Write( desc.position.Y );
					writer.Write( desc.position.Z );
					writer.Write( desc.orientation.X );
					writer.Write( desc.orientation.Y );
					writer.Write( desc.orientation.Z );
					writer.Write( desc.orientation.W );

					// Types outside these cases write only the common header, and the reader
					// likewise reads nothing more for them.
					BepuEntityType type = desc.type;
					switch(type)
					{
					case BepuEntityType.Box:
						writer.Write( desc.width );
						writer.Write( desc.height );
						writer.Write( desc.length );
						break;
						
					case BepuEntityType.Sphere:
						writer.Write( desc.radius );
						break;
						
					case BepuEntityType.Capsule:
						writer.Write( desc.length );
						writer.Write( desc.radius );
						break;
						
					case BepuEntityType.Mesh:
						writer.Write( desc.scale.X );
						writer.Write( desc.scale.Y );
						writer.Write( desc.scale.Z );
						// The vertex count precedes the vertices so the reader can size its array
						// before filling it.
						writer.Write( desc.meshVertices.Length );
						for(int v=0; v<desc.meshVertices.Length; v++)
						{
							writer.Write( desc.meshVertices[v].X );
							writer.Write( desc.meshVertices[v].Y );
							writer.Write( desc.meshVertices[v].Z );
						}
						// This is the length of the flat index array rather than a triangle count,
						// so two triangles are stored as 6.
						writer.Write( desc.meshTriangles.Length );
						for(int t=0; t<desc.meshTriangles.Length; t++)
						{
							writer.Write( desc.meshTriangles[t] );
						}
						break;
						
					case BepuEntityType.Terrain:
						{
							writer.Write( desc.scale.X );
							writer.Write( desc.scale.Y );
							writer.Write( desc.scale.Z );
							// Dimension 0 (rows, y) is written before dimension 1 (columns, x),
							// and values follow row by row: for a 2x3 grid the order is
							// [0,0],[0,1],[0,2],[1,0],[1,1],[1,2].
							writer.Write( desc.heights.GetLength(0) );
							writer.Write( desc.heights.GetLength(1) );
							for(int y=0; y<desc.heights.GetLength(0); y++)
							{
								for(int x=0; x<desc.heights.GetLength(1); x++)
								{
									writer.Write( desc.heights[y,x] );
								}
							}	
						}	
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// Decodes descriptors from bytes already in memory, using the same format WriteBepuDesc
		/// produces.
		/// </summary>
		public static void ReadBepuDescMemory( byte[] data, out PhyBepuDesc[] descList )
		{
			using( MemoryStream stream = new MemoryStream(data) )
			{
				ReadBepuDescStream( stream, out descList );
			}
		}
		
		public static void ReadBepuDescFile( string fileName, out PhyBepuDesc[] descList )
		{
			descList = null;
			using( FileStream stream = File.OpenRead( fileName ) )
			{
				ReadBepuDescStream( stream, out descList );
			}
		}
		
		/// <summary>
		/// Disposing the BinaryReader also closes the stream passed in, so callers cannot reuse it
		/// afterward. A truncated stream makes a Read call throw EndOfStreamException.
		/// </summary>
		public static void ReadBepuDescStream( Stream stream, out PhyBepuDesc[] descList )
		{
			descList = null;
			using( BinaryReader reader = new BinaryReader( stream ) )
			{
				int numDesc = reader.ReadInt32();
				descList = new PhyBepuDesc[numDesc];
				for(int i=0; i<numDesc; i++)
				{
					PhyBepuDesc desc = new PhyBepuDesc();
					// An integer that names no known type matches no payload case below, so only
					// the common header is consumed for it.
					desc.type = (BepuEntityType) reader.ReadInt32();
					desc.position.X = reader.ReadSingle();
					desc.position.Y = reader.ReadSingle();
					desc.position.Z = reader.ReadSingle();
					desc.orientation.X = reader.ReadSingle();
					desc.orientation.Y = reader.ReadSingle();
					desc.orientation.Z = reader.ReadSingle();
					desc.orientation.W = reader.ReadSingle();

					BepuEntityType type = desc.type;
					switch(type)
					{
					case BepuEntityType.Box:
						desc.width = reader.ReadSingle();
						desc.height = reader.ReadSingle();
						desc.length = reader.ReadSingle();
						break;
						
					case BepuEntityType.Sphere:
						desc.radius = reader.ReadSingle();
						break;
						
					case BepuEntityType.Capsule:
						desc.length = reader.ReadSingle();
						desc.radius = reader.ReadSingle();
						break;
						
					case BepuEntityType.Mesh:
						desc.scale.X = reader.ReadSingle();
						desc.scale.Y = reader.ReadSingle();
						desc.scale.Z = reader.ReadSingle();
						int numVertices = reader.ReadInt32();
						desc.meshVertices = new BEPUut.Vector3[numVertices];
						for(int v=0; v<numVertices; v++)
						{
							BEPUut.Vector3 vertex = default(BEPUut.Vector3);
							vertex.X = reader.ReadSingle();
							vertex.Y = reader.ReadSingle();
							vertex.Z = reader.ReadSingle();
							desc.meshVertices[v] = vertex;
						}
						int numTriangles = reader.ReadInt32();
						desc.meshTriangles = new int[numTriangles];
						for(int t=0; t<numTriangles; t++)
						{
							desc.meshTriangles[t] = reader.ReadInt32();
						}
						break;
						
					case BepuEntityType.Terrain:
						{
							desc.scale.X = reader.ReadSingle();
							desc.scale.Y = reader.ReadSingle();
							desc.scale.Z = reader.ReadSingle();
							int heightsDimY = reader.ReadInt32();
							int heightsDimX = reader.ReadInt32();
							desc.heights = new float[heightsDimY,heightsDimX];
							for(int y=0; y<heightsDimY; y++)
							{
								for(int x=0; x<heightsDimX; x++)
								{
									desc.heights[y,x] = reader.ReadSingle();
								}
							}	
						}
						break;
					}

					descList[i] = desc;
				}
			}
		}
	}
}
