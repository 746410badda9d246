/*
 * Turns a model's geometry into a square grid of ground heights at content build time and attaches
 * it to the built model. Process collects every triangle in world space and takes their bounding
 * box. It then sorts the triangles into coarse XZ buckets and casts a vertical segment through
 * each grid sample, keeping the highest hit. Samples with no hit are filled from their neighbours
 * or marked with float.MinValue. All of this goes into the shared putObj, whose extents in P_pos
 * must be set before the buckets and the grid are built, and the writer serializes it for the
 * matching reader.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;
using Microsoft.Xna.Framework.Graphics;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;



namespace GroundImporter
{
	/// <summary>
	/// Indexes P_pos: the first six entries are the bounding box bounds, the three MintoMax entries
	/// are the extents along each axis, and maxval is the count used to size the array.
	/// </summary>
	public enum Ground_Pos_ID : byte
	{
		X_min,
		X_max,
		Z_min,
		Z_max,
		Y_min,
		Y_max,

		X_MintoMax,
		Z_MintoMax,
		Y_MintoMax,
		maxval,
	}

	#region processor

	/// <summary>
	/// This class will be instantiated by the XNA Framework Content Pipeline
	/// to apply custom processing to content data, converting an object of
	/// type TInput to TOutput. The input and output types may be the same if
	/// the processor wishes to alter data without changing its type.
	///
	/// This should be part of a Content Pipeline Extension Library project.
	/// </summary>
	[ContentProcessor(DisplayName = "GroundImporter")]
	public class GroundImporter : ModelProcessor
	{
		private HeightMapSetter putObj;

		/// <summary>
		/// Side length, in world units, of the coarse XZ buckets that narrow down which triangles a
		/// sample ray is tested against.
		/// </summary>
		private int BpoSegment1 = 100;
		/// <summary>
		/// Margin added to the bucket side when matching a point to a bucket, so a point within 110
		/// units of a bucket origin counts for that bucket.
		/// </summary>
		private float BpoSegment2 = 10;
		/// <summary>
		/// Indexed [z bucket][x bucket]; one triangle can sit in several neighbouring lists.
		/// </summary>
		private List<Triangle>[][] BpoLists;

		private ushort Dividecount = 1024;
		[Description("図形の分割数。多ければ多いほど制度はあがるが、計算処理は重くなり実行時のメモリを消費する。標準は1024")]
		[DefaultValue(1024)]
		[DisplayName("Divide Count")]
		public ushort DivideCount
		{
			get { return Dividecount; }
			set { Dividecount = value; }
		}

		bool UnHitfill = true;
		[Description("衝突点が検出できなかった場合の動作。　trueであった場合、存在した頂点の中の最も低い点を使用する。falseの場合は float.MinValue を使用する")]
		[DefaultValue(true)]
		[DisplayName("UnHit Fill LowestPoint")]
		public bool UnHitFill
		{
			get { return UnHitfill; }
			set { UnHitfill = value; }
		}

		/// <summary>
		/// divideFactX/Z are the bucket counts minus one; BPOtoAllay_X/Z are the world distance
		/// between neighbouring grid samples.
		/// </summary>
		int divideFactX, divideFactZ;
		float BPOtoAllay_X,BPOtoAllay_Z;
		bool makeimage = false;

		[DisplayName("Put HeightProcessed Image")]
		[Description("計算後の高さ情報を、画像として出力するかどうかのフラグ")]
		[DefaultValue(false)]
		public bool makeImage
		{
			get { return makeimage; }
			set { makeimage = value; }
		}

		public override ModelContent Process(NodeContent input, ContentProcessorContext context)
		{
			// Stops in an attached debugger each time a model is processed, so the pipeline run
			// can be stepped through.
			if (System.Diagnostics.Debugger.IsAttached) System.Diagnostics.Debugger.Break();
			// The ordinary model is built first; the height data only rides along on its Tag.
			var ret = base.Process(input, context);
			putObj = new HeightMapSetter();
			putObj.SetedFact = new float[2];
			putObj.P_pos = new float[(int)Ground_Pos_ID.maxval];
			// Bounds start inverted so the first vertex seen in getmaxes sets both the min and the
			// max.
			putObj.P_pos[(int)Ground_Pos_ID.X_max] = float.MinValue;
			putObj.P_pos[(int)Ground_Pos_ID.X_min] = float.MaxValue;
			putObj.P_pos[(int)Ground_Pos_ID.Z_max] = float.MinValue;
			putObj.P_pos[(int)Ground_Pos_ID.Z_min] = float.MaxValue;
			putObj.P_pos[(int)Ground_Pos_ID.Y_max] = float.MinValue;
			putObj.P_pos[(int)Ground_Pos_ID.Y_min] = float.MaxValue;

			try
			{
				// Order matters: triangles must be collected before the bounds are taken, and the
				// bounds must exist before BuildHeightMap derives steps and buckets from them.
				TraverseHierarchy(input);
				getmaxes();
				// Only the outer array is made here; BuildHeightMap fills each row.
				this.putObj.HeightMap = new float[DivideCount][];
				BuildHeightMap();
				if (this.makeimage)
				{
					SaveHeightImage(input.Identity.SourceFilename + "_h.png");
				}
			}
			catch (Exception e)
			{
				// Any failure is rethrown as NotImplementedException carrying only the original
				// message.
				throw new NotImplementedException(e.Message);
			}
			// HeightMapSetter is a struct, so Tag gets a boxed copy; its arrays are still the ones
			// filled above.
			ret.Tag = putObj;
			return ret;
		}


		List<Triangle> TriangleList = new List<Triangle>();
		/// <summary>
		/// Walks the node tree depth-first, children before the node itself, and appends one
		/// Triangle per index triple of every mesh geometry.
		/// </summary>
		private void TraverseHierarchy(NodeContent node)
		{
			// Children.
			foreach (NodeContent child in node.Children)
			{
				TraverseHierarchy(child);
			}

			// Geometry
			MeshContent mesh = node as MeshContent;
			if (mesh != null)
			{
				// Positions are in the mesh's own space; AbsoluteTransform places them as drawn.
				Matrix absoluteTransform = mesh.AbsoluteTransform;
				foreach (var geom in mesh.Geometry)
				{
					
					var indices = geom.Indices;
					var vertices = geom.Vertices.Positions;
					var normals = geom.Vertices.Channels.Get<Vector3>(VertexChannelNames.Normal());

					// Indices are read as a plain triangle list, three per triangle, and the
					// stored corners are the world-space positions.
					for (int j = 0; j < indices.Count; j += 3)
					{
						var ID0 = indices[j + 0];	//左
						var ID1 = indices[j + 1];	//奥
						var ID2 = indices[j + 2];	//右

						var v0 = Vector3.Transform(vertices[ID0], absoluteTransform);	//左
						var v1 = Vector3.Transform(vertices[ID1], absoluteTransform);	//奥
						var v2 = Vector3.Transform(vertices[ID2], absoluteTransform);	//右
						var n0 = normals[ID0];	//左
						var n1 = normals[ID1];	//奥
						var n2 = normals[ID2];	//右
						this.TriangleList.Add(
							new Triangle()
							{
							vx=new Vector3[]{v0,
							v1,
							v2}
							});
					}
				}
			}
		}

		/// <summary>
		/// Takes the axis-aligned bounding box of all collected vertices; with no triangles the
		/// bounds stay at their inverted starting values.
		/// </summary>
		private void getmaxes()
		{
			foreach (var triangle in TriangleList)
			{
				foreach (var v in triangle.vx)
				{
					if (putObj.P_pos[(int)Ground_Pos_ID.X_max] < v.X) putObj.P_pos[(int)Ground_Pos_ID.X_max] = v.X;
					if (putObj.P_pos[(int)Ground_Pos_ID.X_min] > v.X) putObj.P_pos[(int)Ground_Pos_ID.X_min] = v.X;
					if (putObj.P_pos[(int)Ground_Pos_ID.Y_max] < v.Y) putObj.P_pos[(int)Ground_Pos_ID.Y_max] = v.Y;
					if (putObj.P_pos[(int)Ground_Pos_ID.Y_min] > v.Y) putObj.P_pos[(int)Ground_Pos_ID.Y_min] = v.Y;
					if (putObj.P_pos[(int)Ground_Pos_ID.Z_max] < v.Z) putObj.P_pos[(int)Ground_Pos_ID.Z_max] = v.Z;
					if (putObj.P_pos[(int)Ground_Pos_ID.Z_min] > v.Z) putObj.P_pos[(int)Ground_Pos_ID.Z_min] = v.Z;
				}
			}
		}
		/// <summary>
		/// あらかじめ分割しなければいけないほど図形の辺が長かった場合はどうしようもないので納得してください。
		/// </summary>
		private void DivideTriangle()
		{
			// Coarse buckets of BpoSegment1 world units, e.g. an extent of 1000 gives 10 buckets
			// plus one, so the extent's far end still has a bucket. This needs the extents set in
			// BuildHeightMap before it is called.
			this.divideFactX = (int)(putObj.P_pos[(int)Ground_Pos_ID.X_MintoMax] / BpoSegment1);
			this.divideFactZ = (int)(putObj.P_pos[(int)Ground_Pos_ID.Z_MintoMax] / BpoSegment1);
			this.BpoLists = new List<Triangle>[this.divideFactZ + 1][];

			for (int i = 0; i < BpoLists.Length; i++)
			{
				BpoLists[i] = new List<Triangle>[this.divideFactX + 1];

				for (int j = 0; j < BpoLists[i].Length; j++)
				{
					BpoLists[i][j] = new List<Triangle>();
				}
			}

			// Each triangle is placed by its first vertex only, going into every bucket whose
			// origin lies within 110 units of that vertex on both axes; with origins 100 apart, a
			// vertex 105 units past Z_min matches rows 0, 1 and 2 (differences 105, 5 and -95).
			foreach (var triangle in TriangleList)
			{
				float zi, xi;
				bool flg = false;

				//遅くなるけど気にしない
				for (int i = 0; i < BpoLists.Length; i++)
				{
					zi = putObj.P_pos[(int)Ground_Pos_ID.Z_min] + i * BpoSegment1;
					zi = triangle.vx[0].Z - zi;

					if (Math.Abs(zi) < BpoSegment1 + BpoSegment2)
					{
						for (int j = 0; j < BpoLists[0].Length; j++)
						{
							//0を正しいかどうかの判定にしていい理由は、DivideTriangle()ではすべての三角形を管理するためのリストを作ることで、もしあったらSucmessの判定にするため。
							xi = putObj.P_pos[(int)Ground_Pos_ID.X_min] + j * BpoSegment1;
							xi = triangle.vx[0].X - xi;
							if (Math.Abs(xi) < BpoSegment1 + BpoSegment2)
							{
								flg = true;
								BpoLists[i][j].Add(triangle);
							}
						}
					}
				}

				// A triangle whose first vertex matches no bucket stops the build.
				if (!flg) throw new Exception("VertexList Divide Err!!");
			}
		}

		/// <summary>
		/// Derives extents and scale factors, builds the buckets, samples DivideCount by
		/// DivideCount points with vertical rays, then fills the samples that hit nothing.
		/// </summary>
		private void BuildHeightMap()
		{
			this.putObj.SetedFact = new float[2];

			float val = putObj.P_pos[(int)Ground_Pos_ID.X_max] - putObj.P_pos[(int)Ground_Pos_ID.X_min];
			putObj.P_pos[(int)Ground_Pos_ID.X_MintoMax] = val;
			// Example: an X extent of 2048 with 1024 divisions gives a step of 2 world units and
			// SetedFact[0] of 0.5 cells per unit, which GetLandHeight uses to turn world X back
			// into a grid column.
			BPOtoAllay_X = val / DivideCount;
			putObj.SetedFact[0] = (DivideCount) / (val);

			val = putObj.P_pos[(int)Ground_Pos_ID.Z_max] - putObj.P_pos[(int)Ground_Pos_ID.Z_min];
			putObj.P_pos[(int)Ground_Pos_ID.Z_MintoMax] = val;
			BPOtoAllay_Z = val / DivideCount;
			putObj.SetedFact[1] = (DivideCount) / (val);
			val = (putObj.P_pos[(int)Ground_Pos_ID.Y_max] - putObj.P_pos[(int)Ground_Pos_ID.Y_min]);
			putObj.P_pos[(int)Ground_Pos_ID.Y_MintoMax] = val;
			// SetedfactLength is the length of the two per-axis cells-per-unit factors taken as
			// one 2D vector.
			putObj.SetedfactLength = new Vector2(putObj.SetedFact[0], putObj.SetedFact[1]).Length();

			this.DivideTriangle();

			//xを左右に/zはカメラから奥に向かって数える。
			float tempx, tempy, tempy_no, tempz;

			// The ray runs from 10 units above the highest vertex to 10 below the lowest, so any
			// surface under the sample lies on the segment.
			tempy = putObj.P_pos[(int)Ground_Pos_ID.Y_max] + 10;
			tempy_no = putObj.P_pos[(int)Ground_Pos_ID.Y_min] - 10;

			int _divCount;

			bool flg;
			bool[][] flgArr = new bool[DivideCount][];

			for (int z = 0; z < DivideCount; z++)
			{
				this.putObj.HeightMap[z] = new float[DivideCount];
				flgArr[z] = new bool[DivideCount];

				// Sample z sits at Z_min + z * step; the last sample is one step short of Z_max
				// because the index stops at DivideCount - 1.
				tempz = putObj.P_pos[(int)Ground_Pos_ID.Z_min] + (BPOtoAllay_Z * z);

				for (int x = 0; x < DivideCount; x++)
				{
					tempx = putObj.P_pos[(int)Ground_Pos_ID.X_min] + (BPOtoAllay_X * x);

					this.putObj.HeightMap[z][x] = getHeight(tempx, tempy, tempy_no, tempz, out flg);
					flgArr[z][x] = flg;
				}
			}

			for (int z = 0; z < DivideCount; z++)
			{
				for (int x = 0; x < DivideCount; x++)
				{
					// The fill runs after all samples exist, in row order and in place, so a gap
					// averages neighbours that may be misses themselves (holding Y_min from
					// getHeight) or gaps already filled earlier in this pass.
					if (flgArr[z][x] == false)
					{
						if (UnHitfill)
						{
							_divCount = 0;
							float hightpos = 0;

							int __maxX, __minX, __maxZ, __minZ;
							// The 3x3 window is clipped at the grid edge: a corner cell such as
							// (0,0) averages only its three neighbours, an inner cell all eight.
							__maxX = Math.Min(x + 2, DivideCount);
							__minX = Math.Max(x - 1, 0);
							__maxZ = Math.Min(z + 2, DivideCount);
							__minZ = Math.Max(z - 1, 0);

							for (int _z = __minZ; _z < __maxZ; _z++)
							{
								for (int _x = __minX; _x < __maxX; _x++)
								{
									if (!(_x == x && _z == z))
									{
										_divCount++;
										hightpos += putObj.HeightMap[_z][_x];
									}
								}
							}
							this.putObj.HeightMap[z][x] = hightpos / _divCount;
						}
						else
						{
							// float.MinValue marks the sample as having no ground.
							this.putObj.HeightMap[z][x] = float.MinValue;
						}
					}

				}
			}
		}

		/// <summary>
		/// Writes the grid as a grayscale PNG, brightest at Y_max; the image is mirrored on both
		/// axes, so grid cell (0,0) lands at the bottom-right pixel.
		/// </summary>
		void SaveHeightImage(string filename)
		{
			#region PictureDraw

			using Bitmap bmp = new Bitmap(putObj.HeightMap[0].Length, putObj.HeightMap.Length);

			byte gray;
			for (int z = 0; z < Dividecount; z++)
			{
				for (int x = 0; x < Dividecount; x++)
				{
					float height = this.putObj.HeightMap[z][x] - this.putObj.P_pos[(int)Ground_Pos_ID.Y_min];
					// Maps height to 0..1 over the Y range; a float.MinValue fill is clamped to
					// black, and a zero Y extent gives NaN, which has no gray.
					height /= this.putObj.P_pos[(int)Ground_Pos_ID.Y_MintoMax];

					gray = (byte)MathHelper.Clamp(255 * height, 0, 255);

					bmp.SetPixel((this.putObj.HeightMap[0].Length - x - 1),
						(this.putObj.HeightMap.Length - z - 1),
						System.Drawing.Color.FromArgb(255, gray, gray, gray));
				}
			}
			bmp.Save(filename, ImageFormat.Png);
			#endregion
		}


		/// <summary>
		/// Three world-space corner positions, in index-buffer order.
		/// </summary>
		struct Triangle
		{
			public Vector3[] vx;
		}

		/// <summary>
		/// Casts the vertical segment at (x, z) against the triangles of the first bucket that
		/// matches the point and returns the highest hit Y; when nothing is hit it returns Y_min
		/// and o_hitflg is false.
		/// </summary>
		private float getHeight(float x, float y_s, float y_e, float z, out bool o_hitflg)
		{
			bool hitflg = false;
			float Highest = putObj.P_pos[(int)Ground_Pos_ID.Y_min];
			Vector3 v0 = new Vector3(x, y_s, z);
			Vector3 v1 = new Vector3(x, y_e, z);

			Vector3 v2;

			float zi, xi;

			int bucketZ = 0, bucketX = 0;

			//A(左上)
			for (int i = 0; i < BpoLists.Length; i++)
			{
				zi = putObj.P_pos[(int)Ground_Pos_ID.Z_min] + i * BpoSegment1;
				zi = z - zi;

				// Only the lowest-index matching row and column are used, since both loops break
				// at the first match; where none matches, bucketZ or bucketX keeps its default of
				// 0.
				if (Math.Abs(zi) < BpoSegment1 + BpoSegment2)
				{
					bucketZ = i;

					for (int j = 0; j < BpoLists[0].Length; j++)
					{
						//0を正しいかどうかの判定にしていい理由は、DivideTriangle()ではすべての三角形を管理するためのリストを作ることで、もしあったらSucmessの判定にするため。
						xi = putObj.P_pos[(int)Ground_Pos_ID.X_min] + j * BpoSegment1;
						xi = x - xi;

						if (Math.Abs(xi) < BpoSegment1 + BpoSegment2)
						{
							bucketX = j;

							foreach (var triangle in BpoLists[i][j])
							{
								bool flg = false;
								v2 = Vector3.Zero;

								this.Judge_Line_Plane(ref v0, ref v1, triangle, ref v2, ref flg);
								if (flg)
								{
									hitflg = true;
									if (Highest < v2.Y) Highest = v2.Y;
								}
							}
							break;
						}
					}
					break;
				}
			}

			// A miss widens the search to the surrounding buckets, clipped at the edges, and stops
			// after the first of them in row order that yields a hit, keeping the highest hit
			// within that bucket.
			if (!hitflg)
			{
				int _maxZ = Math.Min(bucketZ + 2, BpoLists.Length), _minZ = Math.Max(bucketZ - 1, 0),
					_maxX = Math.Min(bucketX + 2, BpoLists[0].Length), _minX = Math.Max(bucketX - 1, 0);

				for (int i = _minZ; i < _maxZ; i++)
				{
					for (int j = _minX; j < _maxX; j++)
					{
						if (!(i == bucketZ && j == bucketX))
						{

							foreach (var triangle in BpoLists[i][j])
							{
								bool flg = false;
								Vector3 v = Vector3.Zero;

								this.Judge_Line_Plane(ref v0, ref v1, triangle, ref v, ref flg);
								if (flg)
								{
									hitflg = true;
									if (Highest < v.Y) Highest = v.Y;
								}
							}
							if (hitflg) break;
						}
					}
					if (hitflg) break;
				}
			}

			if (!hitflg)
				if (z != putObj.P_pos[(int)Ground_Pos_ID.Z_min] && x != putObj.P_pos[(int)Ground_Pos_ID.X_min]) missingCount++;
			o_hitflg = hitflg;
			return Highest;
		}

		int missingCount = 0;

		/// <summary>
		/// Intersects segment p-q with the triangle's plane and tests whether the crossing point
		/// lies inside the triangle; on a hit flg is set and refV receives the point, otherwise
		/// refV is left as given.
		/// </summary>
		private void Judge_Line_Plane(ref Vector3 p, ref Vector3 q, Triangle triangle, ref Vector3 refV, ref bool flg
			)
		{
			Vector3 O;
			var c0 = triangle.vx[1] - triangle.vx[0];
			var c1 = triangle.vx[2] - triangle.vx[0];
			var _temp = c0;
			// c0 now holds the plane normal (v1 - v0) x (v2 - v0).
			Vector3.Cross(ref _temp, ref c1, out c0);

			var cse = q - p;

			//adはa.x*dx+a.y*dy+a.z*dz
			//k=(adp-adI0)/adcse
			var k1 = c0.X * (triangle.vx[0].X - p.X) + c0.Y * (triangle.vx[0].Y - p.Y) + c0.Z * (triangle.vx[0].Z - p.Z);
			// k is the fraction of the way from p to q where the segment meets the plane, n·(v0 -
			// p) / n·(q - p); a zero denominator means the segment is parallel to the plane, and k
			// outside 0..1 means the plane is crossed beyond the segment's ends.
			var k2 = Vector3.Dot(c0, cse);

			float k;
			Vector3 edge;

			if (k2 == 0) flg = false;
			else
			{
				k = k1 / k2;

				if (k < 0 || k > 1) flg = false;
				else
				{
					//線と平面が衝突した位置
					O = p + k * cse;

					// For each edge, edge x (O - corner) points along the normal when O is on the
					// inner side, so multiplying it componentwise by the normal leaves no
					// component below zero; any component under the -0.0001 tolerance puts O
					// outside.
					for (int i = 0; i < 3; i++)
					{
						edge = triangle.vx[(i + 1 == 3)?0:i +1] - triangle.vx[i];
						_temp = edge;
						c1 = O - triangle.vx[i];
						Vector3.Cross(ref _temp, ref c1, out edge);
						edge.X = edge.X * c0.X;
						edge.Y = edge.Y * c0.Y;
						edge.Z = edge.Z * c0.Z;

						if (edge.X < -0.0001 || edge.Y < -0.0001 || edge.Z < -0.0001) { flg = false; return; }
					}
					//O は交差。しかも内側だよ
					refV = O;
					flg = true;
				}
			}


		}
	}

	#endregion

	#region writer

	[ContentTypeWriter]
	public class HeightMapSetterWriter : ContentTypeWriter<HeightMapSetter>
	{
		/// <summary>
		/// Field order here must match the reads in HeightMapReader.
		/// </summary>
		protected override void Write(ContentWriter output, HeightMapSetter tagObj)
		{
			output.WriteObject(tagObj.SetedFact);
			output.WriteObject(tagObj.SetedfactLength);
			output.WriteObject(tagObj.P_pos);
			output.WriteObject(tagObj.HeightMap);
		}

		public override string GetRuntimeType(TargetPlatform targetPlatform)
		{
			return typeof(HeightMapSetter).AssemblyQualifiedName;
		}

		/// <summary>
		/// On Windows the reader is the HeightMapReader type in this assembly; other platforms get
		/// a fixed assembly-qualified name instead.
		/// </summary>
		public override string GetRuntimeReader(TargetPlatform targetPlatform)
		{
			if(targetPlatform == TargetPlatform.Windows)
			return typeof(HeightMapReader).AssemblyQualifiedName;
			else return "Junk_XNA.HeightMapReader, Junk_XNA";
		}
	}
	#endregion


}
