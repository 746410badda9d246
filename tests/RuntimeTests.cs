/*
 * Checks the runtime half of the height map: a HeightMapSetter compiled to an .xnb by
 * ContentCompiler must load back unchanged through ContentManager, the writer must name the
 * runtime reader per platform, and GetLandHeight on a ground built through Pipeline must
 * interpolate inside the mesh and return zero outside it.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Serialization.Compiler;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace GroundImporter.Tests
{
	public class RuntimeTests
	{
		[Fact]
		public void ReaderReadsBackWhatTheWriterWrote()
		{
			// The float.MinValue cell is what an unfilled hole keeps, so the round trip must carry
			// it through unchanged.
			var written = new HeightMapSetter()
			{
				SetedFact = new float[] { 0.5f, 0.25f },
				SetedfactLength = 0.559f,
				P_pos = new float[] { -1, 3, -8, 0, 2, 9, 4, 8, 7 },
				HeightMap = new float[][] { new float[] { 2, 3, 4 }, new float[] { 5, float.MinValue, 9 } },
			};
			string dir = Pipeline.NewTempDirectory();
			// Named setter.xnb in the loader's root directory, so Load("setter") below reads this
			// file.
			using (var stream = File.Create(Path.Combine(dir, "setter.xnb")))
			{
				new ContentCompiler().Compile(stream, written, TargetPlatform.Windows, GraphicsProfile.Reach, false, dir, dir);
			}

			using (var content = new ContentManager(new GameServiceContainer(), dir))
			{
				HeightMapSetter read = content.Load<HeightMapSetter>("setter");
				Assert.Equal(written.SetedFact, read.SetedFact);
				Assert.Equal(written.SetedfactLength, read.SetedfactLength);
				Assert.Equal(written.P_pos, read.P_pos);
				Assert.Equal(written.HeightMap, read.HeightMap);
			}
		}

		[Fact]
		public void WriterNamesThisReaderOnlyForWindows()
		{
			var writer = new HeightMapSetterWriter();
			Assert.Equal(typeof(HeightMapReader).AssemblyQualifiedName, writer.GetRuntimeReader(TargetPlatform.Windows));
			Assert.Equal("Junk_XNA.HeightMapReader, Junk_XNA", writer.GetRuntimeReader(TargetPlatform.DesktopGL));
		}

		[Fact]
		public void LandHeightInterpolatesInsideTheGroundAndIsZeroOutside()
		{
			HeightMapSetter setter = Pipeline.Build(Pipeline.CopyToTemp("ground.x"), 8);

			// Halfway between grid points on the slope 0.4 Z + 0.1 X (file Z 62.5..125, X 187.5..250).
			Vector3 between = new Vector3(218.75f, 0, -93.75f);
			// GroundHeight takes the file's own Z, so the negated -93.75 is passed as 93.75.
			Assert.Equal(ProcessorTests.GroundHeight(218.75f, 93.75f), setter.GetLandHeight(ref between), 3);

			Vector3 outside = new Vector3(600, 0, -250);
			// X 600 lies beyond the mesh's X range of 0..500.
			Assert.Equal(0, setter.GetLandHeight(ref outside));
		}
	}
}
