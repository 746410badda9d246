/*
 * Holds the built height grid with its extents and scale factors, and samples it at a world
 * position by bilinear interpolation between the four grid points around it.
 */
using System;
using Microsoft.Xna.Framework;

namespace GroundImporter
{
	public struct HeightMapSetter
	{
		/// <summary>
		/// Grid cells per world unit along X and Z.
		/// </summary>
		public float[] SetedFact;
		/// <summary>
		/// 格子状の高さマップ元1Segmentの長さ
		/// </summary>
		public float SetedfactLength;
		public float[] P_pos;
		public float[][] HeightMap;

		public float GetLandHeight(ref Vector3 _Pos)
		{
			float ret = 0;
			float left;//Z方向での値を保持
			float right;//x方向での値を保持
			 
			// World X to fractional grid column: X_min -1024, factor 0.5 and X 11 give 517.5,
			// halfway between columns 517 and 518.
			float x = (_Pos.X - this.P_pos[(int)Ground_Pos_ID.X_min]) * this.SetedFact[0];
			float z = (_Pos.Z - this.P_pos[(int)Ground_Pos_ID.Z_min]) * this.SetedFact[1];
			//高さマップから高さを求める
			int _floorX = (int)Math.Floor(x);
			int _floorZ = (int)Math.Floor(z);

			//※上下左右に1マスずつ空けてあるので、上下左右を参照するため
			bool XZInLandFlg = (_floorX > 0 && _floorX < HeightMap[0].Length - 1)
				&& (_floorZ > 0 && _floorZ < HeightMap.Length - 1);
			// Points on the outer ring of cells or off the grid return 0, which keeps the +1
			// indices below in range.
			if (XZInLandFlg == false) return ret;

			//Z方向での値を保持
			float lowerLeft = HeightMap[_floorZ][_floorX];//左下
			float fractionZ = z % 1;
			float upperLeft = HeightMap[_floorZ + 1][_floorX];//左上

			//x方向での値を保持
			float lowerRight = HeightMap[_floorZ][_floorX + 1];//右下
			float upperRight = HeightMap[_floorZ + 1][_floorX + 1];//右上

			float fractionX = x % 1;

			//中間点の求める(1)
			if (fractionZ != 0)
			{
				// Lerps along Z in columns _floorX and _floorX + 1, then between those along X;
				// lower 10, upper 14 and fractionZ 0.25 give 11.
				left = MathHelper.Lerp(lowerLeft, upperLeft, fractionZ);
				right = MathHelper.Lerp(lowerRight, upperRight, fractionZ);
			}
			else
			{
				left = lowerLeft;
				right = lowerRight;
			}

			//中間点の求める(2)
			if (fractionX != 0)
			{
				ret = MathHelper.Lerp(left, right, fractionX);
			}
			else ret = left;

			return ret;
		}
	}
}
