using System;
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using GroundImporter;

namespace HeightQuery
{
	/// <summary>
	/// Plays a game's part: loads the ground model that example/Content.mgcb built, takes its Tag
	/// as the HeightMapSetter HeightMapReader read, prints GetLandHeight for each X Z pair given on
	/// the command line, and exits.
	/// </summary>
	public class HeightQueryGame : Game
	{
		private GraphicsDeviceManager graphics;
		private string[] positions;

		public HeightQueryGame(string[] args)
		{
			this.graphics = new GraphicsDeviceManager(this);
			this.positions = args;
			Content.RootDirectory = "Content";
		}

		protected override void LoadContent()
		{
			Model ground = Content.Load<Model>("ground");
			HeightMapSetter heightMap = (HeightMapSetter)ground.Tag;

			for (int i = 0; i + 1 < positions.Length; i += 2)
			{
				Vector3 pos = new Vector3(
					float.Parse(positions[i], CultureInfo.InvariantCulture), 0,
					float.Parse(positions[i + 1], CultureInfo.InvariantCulture));
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
					pos.X, pos.Z, heightMap.GetLandHeight(ref pos)));
			}
			Exit();
		}

		static void Main(string[] args)
		{
			using (var game = new HeightQueryGame(args))
			{
				game.Run();
			}
		}
	}
}
