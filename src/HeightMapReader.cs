/*
 * Reads a HeightMapSetter back at run time in the writer's field order: scale factors, their
 * length, extents, then the grid.
 */
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace GroundImporter
{
	public class HeightMapReader : ContentTypeReader<HeightMapSetter>
	{
		protected override HeightMapSetter Read(ContentReader input, HeightMapSetter existingInstance)
		{
			return new HeightMapSetter()
			{
				SetedFact = input.ReadObject<float[]>(),
				SetedfactLength = input.ReadObject<float>(),
				P_pos = input.ReadObject<float[]>(),
				HeightMap = input.ReadObject<float[][]>(),
			};
		}
	}
}
