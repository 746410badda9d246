using System;
using System.IO;
using Microsoft.Xna.Framework.Content.Pipeline;
using Microsoft.Xna.Framework.Content.Pipeline.Processors;
using MonoGame.Framework.Content.Pipeline.Builder;

namespace GroundImporter.Tests
{
	/// <summary>
	/// Runs the GroundImporter processor on a mesh as a content build does: XImporter, then the
	/// processor with its parameters, through MonoGame's PipelineManager.
	/// </summary>
	static class Pipeline
	{
		public static string NewTempDirectory()
		{
			string dir = Path.Combine(Path.GetTempPath(), "GroundImporterTests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Copies a test mesh to a folder of its own, where makeImage may write.</summary>
		public static string CopyToTemp(string mesh)
		{
			string file = Path.Combine(NewTempDirectory(), mesh);
			File.Copy(Path.Combine(AppContext.BaseDirectory, mesh), file);
			return file;
		}

		public static HeightMapSetter Build(string file, int divideCount, bool unHitFill = true, bool makeImage = false)
		{
			string dir = Path.GetDirectoryName(file);
			var manager = new PipelineManager(dir, Path.Combine(dir, "bin"), Path.Combine(dir, "obj"));
			manager.AddAssembly(typeof(HeightMapSetter).Assembly.Location);
			var buildEvent = new PipelineBuildEvent
			{
				SourceFile = file,
				Importer = "XImporter",
				Processor = "GroundImporter",
				Parameters = new OpaqueDataDictionary
				{
					{ "DivideCount", divideCount.ToString() },
					{ "UnHitFill", unHitFill.ToString() },
					{ "makeImage", makeImage.ToString() },
				},
			};
			var model = (ModelContent)manager.ProcessContent(buildEvent);
			return (HeightMapSetter)model.Tag;
		}
	}
}
