using System;
using System.Drawing;
using Xunit;

namespace GroundImporter.Tests
{
	public class ProcessorTests
	{
		/// <summary>
		/// example/ground.x, 500 x 500 with a peak of 125 at its centre: a four-sided pyramid
		/// 100 - 0.4 * (distance from the centre along X or Z, whichever is larger) tilted by 0.1 * X.
		/// Z is the file's own Z, which XImporter negates.
		/// </summary>
		public static float GroundHeight(float x, float fileZ)
		{
			return 100 - 0.4f * Math.Max(Math.Abs(x - 250), Math.Abs(fileZ - 250)) + 0.1f * x;
		}

		[Fact]
		public void HeightGridFollowsTheMesh()
		{
			HeightMapSetter setter = Pipeline.Build(Pipeline.CopyToTemp("ground.x"), 8);

			Assert.Equal(new float[] { 0, 500, -500, 0, 0, 125, 500, 500, 125 }, setter.P_pos);
			Assert.Equal(new float[] { 8 / 500f, 8 / 500f }, setter.SetedFact);
			Assert.Equal(MathF.Sqrt(2) * 8 / 500f, setter.SetedfactLength, 5);
			Assert.Equal(8, setter.HeightMap.Length);
			for (int z = 0; z < 8; z++)
			{
				Assert.Equal(8, setter.HeightMap[z].Length);
				for (int x = 0; x < 8; x++)
				{
					// Cell (x, z) samples X = X_min + 62.5 x, Z = Z_min + 62.5 z.
					Assert.Equal(GroundHeight(62.5f * x, 500 - 62.5f * z), setter.HeightMap[z][x], 3);
				}
			}
		}

		[Fact]
		public void HeightGridIsBuiltWhereTheMeshIsPlaced()
		{
			// tests/placed.x: the plane y = 0.1 x over 100 x 100 in a frame that scales it by 2 and
			// moves it by (1000, 50, 0), so the model stands at X 1000..1200, Y 50..70.
			HeightMapSetter setter = Pipeline.Build(Pipeline.CopyToTemp("placed.x"), 2);

			Assert.Equal(new float[] { 1000, 1200, -200, 0, 50, 70, 200, 200, 20 }, setter.P_pos);
			Assert.Equal(new float[] { 50, 60 }, setter.HeightMap[1]);
		}

		[Fact]
		public void UnHitFillFillsAHoleFromItsNeighboursOrLeavesMinValue()
		{
			// tests/hole.x: the plane y = 0.1 X over 300 x 300, with its centre square (100..200)
			// missing. At DivideCount 4 only cell [2][2], X = 150, Z = -150, falls in the hole.
			string file = Pipeline.CopyToTemp("hole.x");

			HeightMapSetter filled = Pipeline.Build(file, 4, unHitFill: true);
			Assert.Equal(15, filled.HeightMap[2][2], 3);
			Assert.Equal(new float[] { 0, 7.5f, 15, 22.5f }, filled.HeightMap[1]);

			HeightMapSetter unfilled = Pipeline.Build(file, 4, unHitFill: false);
			Assert.Equal(float.MinValue, unfilled.HeightMap[2][2]);
			Assert.Equal(22.5f, unfilled.HeightMap[2][3], 3);
		}

		[Fact]
		public void MakeImageWritesTheGreyHeightImage()
		{
			string file = Pipeline.CopyToTemp("ground.x");
			Pipeline.Build(file, 8, makeImage: true);

			using (var image = new Bitmap(file + "_h.png"))
			{
				Assert.Equal(8, image.Width);
				Assert.Equal(8, image.Height);
				// Both axes are flipped: the lowest cell [0][0] (height 0) is at pixel (7, 7), the
				// peak [4][4] (height 125, the Y extent) at pixel (3, 3).
				Assert.Equal(0, image.GetPixel(7, 7).R);
				Assert.InRange(image.GetPixel(3, 3).R, 254, 255);
			}
		}
	}
}
